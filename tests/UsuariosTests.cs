/*
 * Checks how the consumer handles user, audience, leadership, audit and content-version events.
 * Tests seed their own rows with ids from 8000 up, because the SQLite database is shared by the
 * whole collection, and use Modulos and IntegracaoW3 to switch what the service thinks is enabled.
 * After Envie they check either the journaled SQL (texts, order, parameters, transactions) or the
 * resulting table contents. Linhas flattens query rows to strings, Valores pulls one parameter
 * from matching statements, and Calendario checks the calendar script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using br.ixvanor.produto.core.dominio.Core.DTO;
using br.ixvanor.produto.core.eventos.Produtos.Auditoria;
using br.ixvanor.produto.core.eventos.Produtos.CMS;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using Xunit;

namespace br.ixvanor.produto.mensagens.consumidor.Tests
{
    [Collection("Servico")]
    public class UsuariosTests
    {
        /// <summary>
        /// Exact SQL texts as the stub journals them, so Valores and the sequence assertions can
        /// match on string equality.
        /// </summary>
        private const string StatusProg = "EXEC PROC_UsuarioCursoStatusProg @IdUsuario, @IdCurso, @IdTrilha";
        private const string Selecao = "EXEC PROC_SelecionarPublicoAlvoDosUsuarios NULL, @IdUsuario, NULL, NULL, @SeguirVisibilidade";
        private const string RelCurOn = "EXEC PROC_RelCurOnUsuNaoInscrPend @IdUsuario, @IdCursoOnline";
        private const string W3 = "EXEC PROC_AtualizarConteudosUsuarioW3AcervoPDI @IdUsuario";
        private readonly Servico _servico;

        public UsuariosTests(Servico servico)
        {
            _servico = servico;
        }

        [Fact]
        public void UsuarioCriado_atualiza_cada_usuario_grava_historico_e_calendario()
        {
            // 8001 holds position 8005 of company 8006, with current history 8008 whose open
            // leader entry is 8000 and whose ended one is 8003. 8004 has only an ended history,
            // and 8001 is in access group 8007. Career trail 8010 is indicated to audience 8011.
            // Audiences 8012 and 8014 link to courses 8013 and 8015, and 8001, 8002 and 8000
            // belong to 8011, 8012 and 8014 respectively.
            _servico.Execute(@"INSERT INTO Usuario (IdPessoa, Nome, IdIdioma, IdPosicao) VALUES (8000, 'Admin', 1, NULL), (8001, 'Ana', 1, 8005), (8002, 'Bruno', 1, NULL), (8003, 'Carla', 1, NULL), (8004, 'Davi', 1, NULL);
                INSERT INTO Posicao (Id, IdEmpresa) VALUES (8005, 8006); INSERT INTO EmpresaTraducao VALUES (8006, 1, 'Ixvanor');
                INSERT INTO PosicaoUsuarioHistorico (Id, IdPosicao, IdUsuario, DataTermino) VALUES (8008, 8005, 8001, NULL), (8009, 8005, 8004, '2024-01-01');
                INSERT INTO HistoricoLider VALUES (8008, 8000, NULL), (8008, 8003, '2024-01-01'), (8009, 8003, '2024-01-01');
                INSERT INTO GrupoAcessoTraducao VALUES (8007, 1, 'Gestores'); INSERT INTO UsuarioGruposDeAcesso VALUES (8001, 8007);
                INSERT INTO Trilha (Id, Tipo, Status) VALUES (8010, 'Carreira', 'Ativo'); INSERT INTO TrilhaEmpresa VALUES (8010, 8010); INSERT INTO TrilhaEmpresaIndicadoPara VALUES (8010, 8011);
                INSERT INTO PublicoAlvo (Id, Hierarquia, Tipo, TipoDeConteudo, ConteudoId) VALUES (8011, '80.', 1, NULL, NULL), (8012, '80.1.', 4, 1, 8013), (8014, '80.2.', 4, 1, 8015);
                INSERT INTO UsuarioPublicoAlvo (IdUsuario, IdPublicoAlvo, DataFinal) VALUES (8001, 8011, NULL), (8002, 8012, NULL), (8000, 8014, NULL); INSERT INTO Curso VALUES (8013, 'Ativo'), (8015, 'Ativo');
                DELETE FROM ConfiguracoesProduto; INSERT INTO ConfiguracoesProduto (UrlBase) VALUES ('http://localhost/produto')");
            // A fixed timestamp, so enrolments created from this message can be found by exact
            // InscritoEm match.
            var criadoEm = new DateTime(2024, 5, 1, 8, 30, 0);
            _servico.Modulos("pdi", "lms");
            IntegracaoW3(true);

            var pedidos = _servico.Envie(new UsuarioCriadoEvento { IdsDosUsuarios = new List<int> { 8001, 8002 }, CriadoEm = criadoEm, Origem = "Portal", IdUsuarioLogado = 8000 });

            Assert.DoesNotContain(pedidos, p => p.Resultado == "error");
            // The PDI hierarchy runs once per message, not once per user.
            Assert.Single(pedidos, p => p.Sql == "EXEC PROC_UsuarioHierarquiaPDI");
            Assert.Equal(new object[] { 8001L, 8002L }, Valores(pedidos, W3, "IdUsuario"));
            // The flag reaches SQL as 0, once per created user.
            Assert.Equal(new object[] { 0L, 0L }, Valores(pedidos, Selecao, "SeguirVisibilidade"));
            // Progress is recalculated per user with no trail or course filter.
            Assert.Equal(new object[] { null, null }, Valores(pedidos, StatusProg, "IdTrilha"));
            Assert.Equal(new object[] { null, null }, Valores(pedidos, RelCurOn, "IdCursoOnline"));
            // Both users end up enrolled in trail 8010, including 8002, whose only audience is
            // 8012 (Hierarquia '80.1.' under the trail's '80.').
            Assert.Equal(new[] { 8001, 8002 }, _servico.Consulte<int>("SELECT IdUsuario FROM UsuariosTrilha WHERE IdTrilha = 8010 AND InscritoEm = @criadoEm ORDER BY IdUsuario", new { criadoEm }));
            // Only the automatic enrolments of the created users' audiences: not 8014, whose member 8000 was not created.
            Assert.Equal("http://localhost/produto/infra/operacoes/execute", _servico.Consulte<string>("SELECT Url FROM RotinasParametrosDeExecucaoOperacao WHERE IdDoConteudo IN (8013, 8015)").Single());
            // Columns are joined by spaces and nulls come out empty, so 8002, with no access
            // group, company or current leader, ends in three blanks. 8001 shows its open leader,
            // not the one whose entry ended.
            Assert.Equal(new[] { "8001 Cadastro Portal Admin Gestores,  Ixvanor Admin", "8002 Cadastro Portal Admin   " },
                Linhas("SELECT IdUsuario, Acao, Origem, Responsavel, GruposAcesso, NomeEmpresa, NomeLider FROM UsuarioHistorico WHERE IdUsuario IN (8001, 8002) ORDER BY IdUsuario"));
            Calendario(pedidos, "where IdUsuario in (8001, 8002)");

            // Second round with no modules and W3 integration off.
            _servico.Modulos();
            IntegracaoW3(false);
            // Marks the operation row for audience 8012 as done, to check that creating another
            // user leaves it that way.
            _servico.Execute("UPDATE RotinasParametrosDeExecucaoOperacao SET Estado = 'Executado' WHERE Observacao = '8012'");
            pedidos = _servico.Envie(new UsuarioCriadoEvento { IdsDosUsuarios = new List<int> { 8003 }, CriadoEm = criadoEm, Origem = "Portal" });

            // With no modules and W3 off, none of the hierarchy, position or W3 statements may
            // appear.
            Assert.DoesNotContain(pedidos, p => p.Sql.StartsWith("EXEC PROC_UsuarioHierarquia") || p.Sql.StartsWith("EXEC PROC_DadosDaPosicao") || p.Sql == W3);
            Assert.Equal(new object[] { 8003L }, Valores(pedidos, Selecao, "IdUsuario"));
            Assert.Equal("Executado", _servico.Consulte<string>("SELECT Estado FROM RotinasParametrosDeExecucaoOperacao WHERE Observacao = '8012'").Single());

            // Only lms enabled, and the message is flagged as coming from an integration.
            _servico.Modulos("lms");
            pedidos = _servico.Envie(new UsuarioCriadoEvento { IdsDosUsuarios = new List<int> { 8004 }, EhIntegracao = true, CriadoEm = criadoEm, Origem = "Integracao" });

            // Among the EXEC statements, only the progress recalculation remains.
            Assert.Equal(new[] { StatusProg }, pedidos.Where(p => p.Sql.StartsWith("EXEC")).Select(p => p.Sql));
            Assert.Equal(new[] { "Integracao" }, _servico.Consulte<string>("SELECT Origem FROM UsuarioHistorico WHERE IdUsuario = 8004"));
            Calendario(pedidos, "where IdUsuario in (8004)");
        }

        [Fact]
        public void UsuarioAlterado_atualiza_cada_usuario_lider_visibilidade_e_calendario()
        {
            // 8021 holds position 8027 with current history 8026 led by 8025. 8023 has only ended
            // history 8024, and 8022 appears only as an ended leader. Career trail 8028 is
            // indicated to audience 8029, which holds 8021 and 8022.
            _servico.Execute(@"INSERT INTO Usuario (IdPessoa, Nome, IdIdioma, IdPosicao) VALUES (8020, 'Admin', 1, NULL), (8021, 'Ana', 1, 8027), (8022, 'Bruno', 1, NULL), (8023, 'Carla', 1, NULL), (8025, 'Lider', 1, NULL);
                INSERT INTO Posicao (Id) VALUES (8027); INSERT INTO PosicaoUsuarioHistorico (Id, IdPosicao, IdUsuario) VALUES (8026, 8027, 8021); INSERT INTO HistoricoLider VALUES (8026, 8025, NULL);
                INSERT INTO PosicaoUsuarioHistorico (Id, IdPosicao, IdUsuario, DataTermino) VALUES (8024, 8027, 8023, '2024-01-01'); INSERT INTO HistoricoLider VALUES (8026, 8022, '2024-01-01'), (8024, 8022, '2024-01-01');
                INSERT INTO Trilha (Id, Tipo, Status) VALUES (8028, 'Carreira', 'Ativo'); INSERT INTO TrilhaEmpresa VALUES (8028, 8028); INSERT INTO TrilhaEmpresaIndicadoPara VALUES (8028, 8029);
                INSERT INTO PublicoAlvo (Id, Hierarquia) VALUES (8029, '802.'); INSERT INTO UsuarioPublicoAlvo (IdUsuario, IdPublicoAlvo, DataFinal) VALUES (8021, 8029, NULL), (8022, 8029, NULL)");
            var alteradoEm = new DateTime(2024, 6, 2, 10, 0, 0);
            _servico.Modulos("pdi", "lms");
            IntegracaoW3(true);

            var pedidos = _servico.Envie(new UsuarioAlteradoEvento
            {
                IdsDosUsuarios = new List<int> { 8021, 8022 }, SeguirVisibilidade = true, AlteradoEm = alteradoEm, LiderAlterado = true,
                PosicaoAlterada = true, StatusAlterado = true, InicioStatus = new DateTime(2024, 6, 1), Origem = "RH", IdUsuarioLogado = 8020
            });

            Assert.DoesNotContain(pedidos, p => p.Resultado == "error");
            Assert.Equal(new object[] { 8021L, 8022L }, Valores(pedidos, W3, "IdUsuario"));
            Assert.Equal(new object[] { 1L, 1L }, Valores(pedidos, Selecao, "SeguirVisibilidade"));
            // Six nulls: the course and trail of both progress calls, then the course of both
            // RelCurOn calls.
            Assert.Equal(Enumerable.Repeat<object>(null, 6), Valores(pedidos, StatusProg, "IdCurso").Concat(Valores(pedidos, StatusProg, "IdTrilha")).Concat(Valores(pedidos, RelCurOn, "IdCursoOnline")));
            Assert.Equal(new[] { 8021, 8022 }, _servico.Consulte<int>("SELECT IdUsuario FROM UsuariosTrilha WHERE IdTrilha = 8028 AND InscritoEm = @alteradoEm ORDER BY IdUsuario", new { alteradoEm }));
            // Bools come back as True and dates as yyyy-MM-dd HH:mm via Linhas; 8022 has no
            // current leader, so its last column is empty.
            Assert.Equal(new[] { "8021 Edição RH True 2024-06-01 00:00 Lider", "8022 Edição RH True 2024-06-01 00:00 " },
                Linhas("SELECT IdUsuario, Acao, Origem, MudouLider, InicioStatus, NomeLider FROM UsuarioHistorico WHERE IdUsuario IN (8021, 8022) ORDER BY IdUsuario"));
            // The leader change writes the current leader's name into the open position history
            // row.
            Assert.Equal("Lider", _servico.Consulte<string>("SELECT Gestor FROM PosicaoUsuarioHistorico WHERE Id = 8026").Single());
            var visibilidade = pedidos.Single(p => p.Sql == "EXEC PROC_AtualizarSeguirVisibilidade @IdUsuario, NULL, @IdsUsuario");
            // One call covers both users, joined as "8021,8022", with IdUsuario passed as 0.
            Assert.Equal(new object[] { 0L, "8021,8022" }, new[] { visibilidade["IdUsuario"], visibilidade["IdsUsuario"] });
            Assert.Contains(pedidos, p => p.Tipo == "commit" && p.Transacao == visibilidade.Transacao);
            Calendario(pedidos, "where IdUsuario in (8021, 8022)");

            _servico.Modulos();
            IntegracaoW3(false);
            // Minimal event with no flags and modules switched off.
            pedidos = _servico.Envie(new UsuarioAlteradoEvento { IdsDosUsuarios = new List<int> { 8023 }, AlteradoEm = alteradoEm, Origem = "RH" });

            // Without flags or modules, only audience selection, automatic trail enrolment and the
            // three visibility refreshes run, in this order.
            Assert.Equal(new[] { Selecao, "EXEC PROC_GerarUsuariosTrilhaInscricaoAutomatica @IdUsuario", "EXEC PROC_AtualizarIdsCursosVisiveis @IdUsuario, NULL",
                "EXEC PROC_AtualizarIdsConteudosBaseVisiveis @IdUsuario, NULL", "EXEC PROC_AtualizarIdsTrilhasVisiveis @IdUsuario, NULL" }, pedidos.Where(p => p.Sql.StartsWith("EXEC")).Select(p => p.Sql));
            Assert.Equal(new object[] { 0L }, Valores(pedidos, Selecao, "SeguirVisibilidade"));
            Assert.DoesNotContain(pedidos, p => p.Sql.Contains("Gestor"));
            Calendario(pedidos, "where IdUsuario in (8023)");

            // An integration message without an Origem leads to no request at all, not even a
            // read.
            Assert.Empty(_servico.Envie(new UsuarioAlteradoEvento { IdsDosUsuarios = new List<int> { 8023 }, EhIntegracao = true, SeguirVisibilidade = true }));
        }

        [Fact]
        public void UsuarioConsolidado_atualiza_posicoes_e_grava_historico_de_cada_usuario()
        {
            // 8031 holds position 8034 with open leader 8030 and an ended one, 8032. 8033 has only
            // an ended history.
            _servico.Execute(@"INSERT INTO Usuario (IdPessoa, Nome, IdIdioma, IdPosicao) VALUES (8030, 'Admin', 1, NULL), (8031, 'Ana', 1, 8034), (8032, 'Bruno', 1, NULL), (8033, 'Carla', 1, NULL);
                INSERT INTO Posicao (Id) VALUES (8034); INSERT INTO PosicaoUsuarioHistorico (Id, IdPosicao, IdUsuario, DataTermino) VALUES (8035, 8034, 8031, NULL), (8036, 8034, 8033, '2024-01-01');
                INSERT INTO HistoricoLider VALUES (8035, 8030, NULL), (8035, 8032, '2024-01-01'), (8036, 8032, '2024-01-01')");
            _servico.Modulos("pdi", "lms");

            var pedidos = _servico.Envie(new UsuarioConsolidadoEvento { IdsUsuarios = new List<int> { 8031, 8032 }, Origem = "Importacao", IdUsuarioLogado = 8030 });

            // With pdi and lms on: PDI hierarchy, cargo inactivation and position data for all
            // users, LMS hierarchy, then one RelCurOn per user.
            Assert.Equal(new[] { "EXEC PROC_UsuarioHierarquiaPDI", "EXEC PROC_InativarCargo", "EXEC PROC_DadosDaPosicao NULL, @IdsUsuario", "EXEC PROC_UsuarioHierarquiaLMS", RelCurOn, RelCurOn },
                pedidos.Where(p => p.Sql.StartsWith("EXEC")).Select(p => p.Sql));
            // The position procedure gets all user ids as one comma-joined string.
            Assert.Equal("8031,8032", pedidos.Single(p => p.Sql == "EXEC PROC_DadosDaPosicao NULL, @IdsUsuario")["IdsUsuario"]);
            Assert.Equal(new object[] { 8031L, null, 8032L, null }, pedidos.Where(p => p.Sql == RelCurOn).SelectMany(p => new[] { p["IdUsuario"], p["IdCursoOnline"] }));
            // For 8031 the logged-in user is both Responsavel and current leader; 8032 has no open
            // leader entry, so the last column is empty.
            Assert.Equal(new[] { "8031 Cadastro Importacao Admin Admin", "8032 Cadastro Importacao Admin " },
                Linhas("SELECT IdUsuario, Acao, Origem, Responsavel, NomeLider FROM UsuarioHistorico WHERE IdUsuario IN (8031, 8032) ORDER BY IdUsuario"));

            _servico.Modulos();
            pedidos = _servico.Envie(new UsuarioConsolidadoEvento { IdsUsuarios = new List<int> { 8033 }, Origem = "Importacao" });

            // With no modules only the RelCurOn call remains, yet the history row is still
            // written.
            Assert.Equal(new[] { RelCurOn }, pedidos.Where(p => p.Sql.StartsWith("EXEC")).Select(p => p.Sql));
            Assert.Single(_servico.Consulte<int>("SELECT IdUsuario FROM UsuarioHistorico WHERE IdUsuario = 8033"));
        }

        [Fact]
        public void AtualizarDadosDaPosicao_inativa_cargos_e_atualiza_a_posicao_do_usuario()
        {
            var pedidos = _servico.Envie(new AtualizarDadosDaPosicaoEvento { IdUsuario = 8041 });

            // Cargo inactivation comes first; the position procedure then receives the single user
            // and no id list.
            Assert.Equal(new[] { "EXEC PROC_InativarCargo", "EXEC PROC_DadosDaPosicao @IdUsuario, NULL" }, pedidos.Select(p => p.Sql));
            Assert.Equal(8041L, pedidos[1]["IdUsuario"]);
        }

        [Fact]
        public void DelegadaLideranca_atualiza_hierarquias_dos_modulos_e_progresso_dos_usuarios()
        {
            // Both leadership events share one check, in Lideranca.
            Lideranca(ids => new DelegadaLiderancaDeUsuarios { IdsDosUsuarios = ids }, new List<int> { 8051, 8052 });
        }

        [Fact]
        public void InativadaDelegacaoDeLideranca_atualiza_hierarquias_dos_modulos_e_progresso_dos_usuarios()
        {
            Lideranca(ids => new InativadaDelegacaoDeLiderancaDosUsuarios { IdsDosUsuarios = ids }, new List<int> { 8061, 8062 });
        }

        [Fact]
        public void RodarAlgoritimoDeSelecao_seleciona_os_publicos_alvos_da_mensagem()
        {
            var pedido = _servico.Envie(new RodarAlgoritimoDeSelecaoEvento { IdsPublicosAlvos = new List<int> { 8071, 8072 } }).Single();

            Assert.Equal("EXEC PROC_SelecionarPublicoAlvoDosUsuarios NULL, NULL, @IdsPublicoAlvo, NULL, @SeguirVisibilidade", pedido.Sql);
            // Audience ids go as one comma-joined string; SeguirVisibilidade arrives as null for
            // this event.
            Assert.Equal(new object[] { "8071,8072", null }, new[] { pedido["IdsPublicoAlvo"], pedido["SeguirVisibilidade"] });
        }

        [Fact]
        public void PublicoAlvoDoUsuarioOuCursoAlterado_atualiza_cada_usuario_ou_o_usuario_da_mensagem()
        {
            // The first message carries a user list; the second carries an empty one, so the
            // service falls back to IdUsuario.
            var pedidos = _servico.Envie(new PublicoAlvoDoUsuarioOuCursoAlterado { IdCurso = 8080, IdUsuario = 8083, IdsDosUsuarios = new List<int> { 8081, 8082 } });
            var sozinho = _servico.Envie(new PublicoAlvoDoUsuarioOuCursoAlterado { IdCurso = 8080, IdUsuario = 8083, IdsDosUsuarios = new List<int>() });

            Assert.All(pedidos.Concat(sozinho), p => Assert.Equal("EXEC PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios @IdCurso, @IdUsuario, @ExecProc", p.Sql));
            // Three calls in all: 8081 and 8082 from the list, then 8083 on its own, each with
            // course 8080 and ExecProc 0.
            Assert.Equal(new object[] { 8080L, 8081L, 0L, 8080L, 8082L, 0L, 8080L, 8083L, 0L }, pedidos.Concat(sozinho).SelectMany(p => new[] { p["IdCurso"], p["IdUsuario"], p["ExecProc"] }));
        }

        [Fact]
        public void ReconhecimentoFacialTentativa_grava_a_tentativa_numa_transacao_confirmada()
        {
            var pedidos = _servico.Envie(new ReconhecimentoFacialEvento { IdCurso = 8090, Sucesso = true, Mensagem = "Rosto reconhecido", StatusCode = 200 });

            // The stored bool reads back as True through Linhas.
            Assert.Equal(new[] { "True Rosto reconhecido 200" }, Linhas("SELECT Sucesso, Mensagem, StatusCode FROM TentativaReconhecimentoFacial WHERE IdCurso = 8090"));
            var insercao = pedidos.Single(p => p.Sql.StartsWith("INSERT INTO TentativaReconhecimentoFacial"));
            Assert.Contains(pedidos, p => p.Tipo == "commit" && p.Transacao == insercao.Transacao);
        }

        [Fact]
        public void AdicionarUsuariosNaTrilha_atualiza_a_trilha_o_progresso_de_cada_usuario_e_o_calendario()
        {
            var pedidos = _servico.Envie(new AdicionarUsuariosNaTrilhaEvento { IdTrilha = 8100, Usuarios = new List<int> { 8101, 8102 } });

            // One trail refresh for the whole message, then a progress call per user.
            Assert.Equal(new[] { "EXEC PROC_AtualizarUsuariosTrilha @IdTrilha, NULL", StatusProg, StatusProg }, pedidos.Where(p => p.Sql.StartsWith("EXEC")).Select(p => p.Sql));
            Assert.Equal(8100L, pedidos[0]["IdTrilha"]);
            Assert.Equal(new object[] { 8101L, null, 8100L, 8102L, null, 8100L }, pedidos.Where(p => p.Sql == StatusProg).SelectMany(p => new[] { p["IdUsuario"], p["IdCurso"], p["IdTrilha"] }));
            // Each filter must appear as a substring of the calendar script.
            Calendario(pedidos, "Identificador3 in (8100)", "IdUsuario in (8101, 8102)");
        }

        [Fact]
        public void AlterarCargosFuncoesTrilha_atualiza_historico_trilha_progresso_e_calendario()
        {
            var pedidos = _servico.Envie(new AlterarCargosFuncoesEvento { IdTrilha = 8110 });

            Assert.Equal(new[] { "EXEC PROC_AtualizarHistoricoUsuariosTrilhaPorTrilha @IdTrilha", "EXEC PROC_AtualizarUsuariosTrilha @IdTrilha, @IdUsuario", StatusProg },
                pedidos.Where(p => p.Sql.StartsWith("EXEC")).Select(p => p.Sql));
            // The trail refresh gets a null user and the progress call gets null user and course,
            // so both cover the whole trail.
            Assert.Equal(new object[] { 8110L, 8110L, null, 8110L, null, null }, new[] { pedidos[0]["IdTrilha"], pedidos[1]["IdTrilha"], pedidos[1]["IdUsuario"], pedidos[2]["IdTrilha"], pedidos[2]["IdUsuario"], pedidos[2]["IdCurso"] });
            Calendario(pedidos, "and Identificador3 in (8110)");
        }

        [Fact]
        public void ClonarTrilhaIndividual_inscreve_clona_e_atualiza_o_usuario_na_trilha()
        {
            var pedidos = _servico.Envie(new ClonarTrilhaIndividual { IdTrilha = 8120, IdUsuario = 8121 });

            // Enrolment, clone and refresh, in this order, each for the same trail and user.
            Assert.Equal(new[] { "EXEC PROC_InscreverUsuariosTrilha @IdTrilha, @IdUsuario, @InscritoEm", "EXEC PROC_ClonarTrilhaIndividual @IdTrilha, @IdUsuario", "EXEC PROC_AtualizarUsuariosTrilha @IdTrilha, @IdUsuario" },
                pedidos.Select(p => p.Sql));
            Assert.All(pedidos, p => Assert.Equal(new object[] { 8120L, 8121L }, new[] { p["IdTrilha"], p["IdUsuario"] }));
            // The enrolment date is filled in by the service, not taken from the message.
            Assert.NotNull(pedidos[0]["InscritoEm"]);
        }

        [Fact]
        public void Auditoria_grava_os_atributos_afetados_por_bulk_copy()
        {
            var quando = new DateTime(2024, 6, 2, 10, 0, 0);
            var pedidos = _servico.Envie(new AuditoriaEvento
            {
                AtributosAfetados = new List<AtributoAfetadoDTO>
                {
                    new AtributoAfetadoDTO { IdRegistro = 8130, IdUsuarioLogado = 8131, NomeDoAtributo = "Nome", Valor = "Ana Maria", Funcionalidade = "Usuario", OperacaoTipo = "Alteracao", DataCadastro = quando, MesAno = "06/2024" },
                    new AtributoAfetadoDTO { IdRegistro = 8130, IdUsuarioLogado = 8131, NomeDoAtributo = "Email", Valor = "ana@ixvanor.com", Funcionalidade = "Usuario", OperacaoTipo = "Alteracao", DataCadastro = quando, MesAno = "06/2024" }
                }
            });

            // The attributes are written as one bulk copy, which the stub reports as "ran".
            Assert.Equal("ran", pedidos.Single(p => p.Tipo == "bulk").Resultado);
            // SELECT * returns the columns in table order, joined by Linhas with the date
            // formatted to the minute.
            Assert.Equal(new[] { "8130 8131 Nome Ana Maria Usuario Alteracao 2024-06-02 10:00 06/2024", "8130 8131 Email ana@ixvanor.com Usuario Alteracao 2024-06-02 10:00 06/2024" },
                Linhas("SELECT * FROM AtributoAfetado WHERE IdRegistro = 8130"));
        }

        [Fact]
        public void ConteudoNovaVersao_arquiva_reverte_a_trilha_e_reinicia_os_registros_numa_transacao()
        {
            // Content 8140 has one completed row, 8141, in individual trail 8143 of trail 8144.
            // Content 8150 has row 8151, whose status is spelled with an accent, and row 8153 with
            // a later DataInscricao; both sit in trail 8156.
            _servico.Execute(@"INSERT INTO ConteudoBase VALUES (8140, 'Video'), (8150, 'Video');
                INSERT INTO ConteudoAluno (Id, IdConteudo, IdUsuario, Status, PorcentagemDeConclusao, Rodada, Versao, DataInscricao) VALUES
                    (8141, 8140, 8142, 'Concluido', 100, 1, 1, '2024-01-10'), (8151, 8150, 8152, 'Concluído', 100, 1, 1, '2024-01-10'), (8153, 8150, 8154, 'Concluido', 100, 1, 1, '2099-01-10');
                INSERT INTO TrilhaIndiv VALUES (8143, 8144, 8142), (8155, 8156, 8152), (8157, 8156, 8154);
                INSERT INTO TrilhaIndivItem VALUES (8143, 8140, 'Video'), (8155, 8150, 'Video'), (8157, 8150, 'Video');
                INSERT INTO UsuariosTrilha (IdUsuario, IdTrilha, Status, Progresso) VALUES (8142, 8144, 'Concluida', 100), (8152, 8156, 'Concluida', 100), (8154, 8156, 'Concluida', 100)");

            var pedidos = _servico.Envie(new ConteudoNovaVersao { IdConteudo = 8140, NovaVersao = 2 });

            // The pre-update state of the row is archived into the history table.
            Assert.Equal(new[] { "Concluido 1" }, Linhas("SELECT Status, Versao FROM ConteudoAlunoHistorico WHERE IdConteudoAluno = 8141"));
            // The row restarts: status AIniciar, 0%, Rodada raised from 1 to 2, Versao set to the
            // new version 2.
            Assert.Equal(new[] { "AIniciar 0 2 2" }, Linhas("SELECT Status, PorcentagemDeConclusao, Rodada, Versao FROM ConteudoAluno WHERE Id = 8141"));
            Assert.Equal(new[] { "EmAndamento 90" }, Linhas("SELECT Status, Progresso FROM UsuariosTrilha WHERE IdTrilha = 8144"));
            // Each rpc statement is reduced to its first two words; other kinds show their kind,
            // so the whole sequence from begin to commit is compared.
            Assert.Equal(new[] { "begin", "INSERT INTO", "UPDATE UT", "UPDATE CA", "EXEC PROC_AtualizarIdsConteudosBaseVisiveis", "commit" },
                pedidos.Select(p => p.Tipo == "rpc" ? string.Join(" ", p.Sql.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Take(2)) : p.Tipo));
            // Every entry, begin and commit included, shares one transaction id.
            Assert.Single(pedidos.Select(p => p.Transacao).Distinct());
            // The fifth entry is the visibility refresh, which carries the content id.
            Assert.Equal(8140L, pedidos[4]["IdConteudo"]);

            // Second content, with the flag that limits the reset to some rows.
            _servico.Envie(new ConteudoNovaVersao { IdConteudo = 8150, NovaVersao = 3, AtualizarStatusAIniciarSomenteNovos = true });

            // Only 8153 was reset, to version 3; 8151 keeps its status and version.
            Assert.Equal(new[] { "8151 Concluído 1", "8153 AIniciar 3" }, Linhas("SELECT Id, Status, Versao FROM ConteudoAluno WHERE IdConteudo = 8150 ORDER BY Id"));
            // Only 8154's trail row was reverted; 8152 stays complete.
            Assert.Equal(new[] { "8152 Concluida 100", "8154 EmAndamento 90" }, Linhas("SELECT IdUsuario, Status, Progresso FROM UsuariosTrilha WHERE IdTrilha = 8156 ORDER BY IdUsuario"));
        }

        /// <summary>
        /// The message factory lets both leadership events share this check; it is called twice so
        /// each send gets a fresh object.
        /// </summary>
        private void Lideranca(Func<List<int>, object> mensagem, List<int> ids)
        {
            _servico.Modulos("ao", "ap", "pdi", "lms");
            var pedidos = _servico.Envie(mensagem(ids));

            // One hierarchy procedure per enabled module, in the order AO, AP, PDI, LMS, then one
            // progress call per user.
            Assert.Equal(new[] { "EXEC PROC_UsuarioHierarquiaAO", "EXEC PROC_UsuarioHierarquiaAP", "EXEC PROC_UsuarioHierarquiaPDI", "EXEC PROC_UsuarioHierarquiaLMS", StatusProg, StatusProg },
                pedidos.Where(p => p.Sql.StartsWith("EXEC")).Select(p => p.Sql));
            Assert.Equal(new object[] { (long)ids[0], null, null, (long)ids[1], null, null }, pedidos.Where(p => p.Sql == StatusProg).SelectMany(p => new[] { p["IdUsuario"], p["IdCurso"], p["IdTrilha"] }));

            _servico.Modulos();
            // With every module off, the same message produces no EXEC at all, not even the
            // progress calls.
            Assert.DoesNotContain(_servico.Envie(mensagem(ids)), p => p.Sql.StartsWith("EXEC"));
        }

        private void IntegracaoW3(bool possui)
        {
            // The delete before the insert keeps exactly one PossuiIntegracaoW3 row, whatever
            // earlier tests left.
            _servico.Execute("DELETE FROM Configuracao WHERE Chave = 'PossuiIntegracaoW3'; INSERT INTO Configuracao (Grupo, Chave, Valor, Descricao) VALUES ('Integracao', 'PossuiIntegracaoW3', @valor, '')",
                new { valor = possui ? "true" : "false" });
        }

        /// <summary>
        /// The rows of a query, each as its values joined by spaces (dates as yyyy-MM-dd HH:mm).
        /// </summary>
        private List<string> Linhas(string sql)
        {
            // Dapper's dynamic rows implement IDictionary<string, object>, so Values come in
            // column order. DateTime values are formatted and null values join as empty strings.
            return _servico.Consulte<dynamic>(sql).Select(l => string.Join(" ", ((IDictionary<string, object>)l).Values.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm") : v))).ToList();
        }

        private static IEnumerable<object> Valores(List<Pedido> pedidos, string sql, string parametro)
        {
            // Values follow journal order, and a statement without that parameter throws.
            return pedidos.Where(p => p.Sql == sql).Select(p => p[parametro]);
        }

        /// <summary>
        /// The calendar script for the message's ids reached the stand-in in a transaction that was
        /// committed (the stand-in records the script as unsupported).
        /// </summary>
        private static void Calendario(List<Pedido> pedidos, params string[] filtros)
        {
            // Single requires exactly one calendar script in the message's requests.
            var script = pedidos.Single(p => p.Sql.StartsWith("declare @base_date"));
            Assert.All(filtros, filtro => Assert.Contains(filtro, script.Sql));
            // The script must have run inside a transaction, and that transaction must have been
            // committed.
            Assert.NotNull(script.Transacao);
            Assert.Contains(pedidos, p => p.Tipo == "commit" && p.Transacao == script.Transacao);
        }
    }
}
