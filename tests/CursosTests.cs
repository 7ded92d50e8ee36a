/*
 * Sends each course, content and evaluation message through the shared Servico fixture and checks
 * which database requests the consumer issued in response. Envie returns the Pedido records
 * captured for one message. Chamada, Procedimentos and CalendarioConfirmado then search that list
 * by SQL text, bound parameter values, request type and transaction. IntegracaoW3 rewrites the
 * PossuiIntegracaoW3 configuration row, so a test comparing W3 on and off sets it just before each
 * Envie. The Collection attribute stops xUnit from running these tests in parallel with others in
 * the same collection, which matters because they change shared configuration rows.
 */
using System.Collections.Generic;
using System.Linq;
using br.ixvanor.produto.core.eventos.Produtos.CMS;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.core.eventos.Produtos.Survey;
using Xunit;

namespace br.ixvanor.produto.mensagens.consumidor.Tests
{
    [Collection("Servico")]
    public class CursosTests
    {
        /// <summary>
        /// These texts are compared with == against the captured SQL. Spacing, case and parameter
        /// names must match the consumer's command exactly.
        /// </summary>
        private const string StatusProg = "EXEC PROC_UsuarioCursoStatusProg @IdUsuario, @IdCurso, @IdTrilha";
        private const string Pendencias = "EXEC PROC_RelCursoOnlineUsuarioPend @IdUsuario, @IdCursoOnline";
        private const string NaoInscritos = "EXEC PROC_RelCurOnUsuNaoInscrPend @IdUsuario, @IdCursoOnline";
        private const string AcervoPdi = "EXEC PROC_AtualizarIntegracaoW3AcervoPDI @IdDoCurso, @IdDoConteudo";
        private const string ListaDeCursos = "EXEC PROC_AtualizarIntegracaoW3ListaDeCursos";
        private const string Hierarquia = "EXEC PROC_AtualizaHierarquiaPublicosAlvo";
        private const string CursosVisiveis = "EXEC PROC_AtualizarIdsCursosVisiveis NULL, @IdCurso";
        private const string CursoTraducao = "EXEC PROC_T_CursoTraducao @IdCurso";
        private const string CargaHoraria = "EXEC PROC_AjustaCargaHorariaNoCurso @Idcurso";
        private const string ConteudoBase = "EXEC PROC_T_ConteudoBaseTraducao @IdConteudoBase";
        private const string ConteudosVisiveis = "EXEC PROC_AtualizarIdsConteudosBaseVisiveis NULL, @IdConteudo";
        /// <summary>
        /// These two have no EXEC prefix because they are sent as bare procedure names (Tipo
        /// "proc"). Procedimentos therefore leaves them out.
        /// </summary>
        private const string UsuariosDoCursoOnline = "PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios";
        private const string ExpiracaoCertificado = "PROC_RecalcularExpiracaoCertificado";
        /// <summary>
        /// Typed long? so an anonymous-object property can hold null. Chamada's Equals(null, value)
        /// then requires the bound parameter to be null. Ids elsewhere carry the L suffix because
        /// Equals on a boxed 501 and a boxed 501L is false.
        /// </summary>
        private static readonly long? Nulo = null;

        private readonly Servico _servico;

        public CursosTests(Servico servico)
        {
            _servico = servico;
        }

        /// <summary>
        /// The request with this SQL text (or procedure name) that carried these values, one per
        /// parameter name.
        /// </summary>
        private static Pedido Chamada(List<Pedido> pedidos, string sql, object valores)
        {
            // Every property of the anonymous object must exist as a parameter key with an
            // Equals-equal value. Extra parameters on the request are ignored, and the first
            // matching request wins.
            var nomes = valores.GetType().GetProperties();
            var pedido = pedidos.FirstOrDefault(p => p.Sql == sql && nomes.All(n => p.Parametros.ContainsKey(n.Name) && Equals(n.GetValue(valores), p[n.Name])));
            // On failure the message lists every captured request, so a mismatch in a name or
            // value type shows up in the test output.
            Assert.True(pedido != null, "No " + sql + " with " + valores + " among:\n" + string.Join("\n", pedidos));
            return pedido;
        }

        private static IEnumerable<string> Procedimentos(List<Pedido> pedidos)
        {
            // Keeps only the texts starting with EXEC, in capture order. Assert.Equal against this
            // checks both which procedures ran and their sequence.
            return pedidos.Where(p => p.Sql.StartsWith("EXEC")).Select(p => p.Sql);
        }

        /// <summary>
        /// The calendar script of the message reached the stand-in, naming the given ids, inside a
        /// transaction that was committed. Returns that transaction.
        /// </summary>
        private static string CalendarioConfirmado(List<Pedido> pedidos, params string[] ids)
        {
            // Single fails if no batch, or more than one batch, came back with Resultado
            // "unsupported". Each message may produce at most one calendar script.
            var script = pedidos.Single(p => p.Tipo == "batch" && p.Resultado == "unsupported");
            // Each id is a substring of the script text, for example "c.Id in (501)".
            Assert.All(ids, id => Assert.Contains(id, script.Sql));
            Assert.NotNull(script.Transacao);
            // A commit carrying the same transaction id must also have been captured. A script
            // that was only begun or rolled back fails here.
            Assert.Contains(pedidos, p => p.Tipo == "commit" && p.Transacao == script.Transacao);
            return script.Transacao;
        }

        private void IntegracaoW3(string valor)
        {
            // Delete then insert, so exactly one PossuiIntegracaoW3 row exists whatever earlier
            // tests left. The value is bound as a parameter ("true" or "false").
            _servico.Execute("DELETE FROM Configuracao WHERE Chave = 'PossuiIntegracaoW3'");
            _servico.Execute("INSERT INTO Configuracao (Grupo, Chave, Valor, Descricao) VALUES ('Integracao', 'PossuiIntegracaoW3', @valor, 'W3')", new { valor });
        }

        [Fact]
        public void AlteradoRequisitoParaCertificado_recalcula_pendencias_do_curso_online_e_o_calendario()
        {
            // TipoCurso 2 must trigger Pendencias and TipoCurso 1 must not. Both must still commit
            // a calendar script for their own course id.
            var online = _servico.Envie(new AlteradoRequisitoParaCertificadoNoCurso { IdCurso = 501, TipoCurso = 2 });
            var presencial = _servico.Envie(new AlteradoRequisitoParaCertificadoNoCurso { IdCurso = 502, TipoCurso = 1 });

            Chamada(online, Pendencias, new { IdUsuario = Nulo, IdCursoOnline = 501L });
            CalendarioConfirmado(online, "c.Id in (501)");
            Assert.DoesNotContain(presencial, p => p.Sql == Pendencias);
            CalendarioConfirmado(presencial, "c.Id in (502)");
        }

        [Fact]
        public void AlterarDataTurma_recalcula_status_do_curso()
        {
            var pedidos = _servico.Envie(new AlterarDataTurmaEmCursoStatusProgresso { IdCurso = 503 });

            // Single also asserts that no calendar script or commit is sent for this message.
            Assert.Single(pedidos);
            Chamada(pedidos, StatusProg, new { IdUsuario = Nulo, IdCurso = 503L, IdTrilha = Nulo });
        }

        [Fact]
        public void AulaCriadaOuAlterada_atualiza_traducao_da_aula()
        {
            var pedidos = _servico.Envie(new AulaCriadaOuAlterada { IdAula = 504 });

            Assert.Single(pedidos);
            // The double space before the parameter is part of the text being matched.
            Chamada(pedidos, "EXEC PROC_T_AulaPresencialTraducao  @IdAulaPresencial", new { IdAulaPresencial = 504L });
        }

        [Fact]
        public void AusenciaRegistrada_recalcula_status_e_o_calendario_do_usuario()
        {
            var pedidos = _servico.Envie(new AusenciaRegistradaParaUsuarioNoCurso { IdUsuario = 505, IdCurso = 506 });

            Chamada(pedidos, StatusProg, new { IdUsuario = 505L, IdCurso = 506L, IdTrilha = Nulo });
            CalendarioConfirmado(pedidos, "c.Id in (506)", "al.IdUsuario in (505)");
        }

        [Fact]
        public void AvaliacaoConcluida_recalcula_pendencias_do_contexto_de_curso_e_o_calendario()
        {
            // The same evaluation is sent under TipoContexto 1, 3 and 2. Only 1 yields Pendencias,
            // with IdContexto bound as IdCursoOnline (508).
            var curso = _servico.Envie(new AvaliacaoConcluida { IdAvaliacaoPesquisa = 507, IdContexto = 508, TipoContexto = 1, IdUsuario = 509 });
            var trilha = _servico.Envie(new AvaliacaoConcluida { IdAvaliacaoPesquisa = 507, IdContexto = 510, TipoContexto = 3, IdUsuario = 509 });
            var presencial = _servico.Envie(new AvaliacaoConcluida { IdAvaliacaoPesquisa = 507, IdContexto = 511, TipoContexto = 2, IdUsuario = 509 });

            Chamada(curso, Pendencias, new { IdUsuario = 509L, IdCursoOnline = 508L });
            CalendarioConfirmado(curso, "Identificador2 = 508");
            Assert.DoesNotContain(trilha, p => p.Sql == Pendencias);
            CalendarioConfirmado(trilha, "Identificador2 = 510");
            // An evaluation of the whole in-person course has no class in the row nor in its link.
            CalendarioConfirmado(presencial, "and ISNULL(Identificador3, 0) = ISNULL((select IdAulaPresencial from CursoAvaliacaoPesquisa where Id = 511), 0)", "Identificador2 = 511");
        }

        [Fact]
        public void AvaliacaoPesquisaAdicionadoNoCurso_atualiza_usuarios_do_curso_online_e_o_calendario()
        {
            var online = _servico.Envie(new AvaliacaoPesquisaAdicionadoNoCurso { IdAvaliacaoPesquisa = 511, IdCurso = 512, TipoCurso = 2 });
            var presencial = _servico.Envie(new AvaliacaoPesquisaAdicionadoNoCurso { IdAvaliacaoPesquisa = 511, IdCurso = 513, TipoCurso = 1 });

            // Chamada returns the matched request so its Tipo can be checked. "proc" separates
            // this bare-name call from the EXEC texts.
            Assert.Equal("proc", Chamada(online, UsuariosDoCursoOnline, new { IdCursoOnline = 512L }).Tipo);
            CalendarioConfirmado(online, "c.Id in (512)");
            // With TipoCurso 1 no procedure-name call of any kind may appear.
            Assert.DoesNotContain(presencial, p => p.Tipo == "proc");
            CalendarioConfirmado(presencial, "c.Id in (513)");
        }

        [Fact]
        public void AvaliacaoPesquisa_criada_ou_alterada_atualiza_traducao()
        {
            var criada = _servico.Envie(new AvaliacaoPesquisaCriada { IdAvaliacaoPesquisa = 514 });
            var alterada = _servico.Envie(new AvaliacaoPesquisaAlterada { IdAvaliacaoPesquisa = 515 });

            Chamada(criada, "EXEC PROC_T_AvaliacaoPesquisaTraducao @IdAvaliacaoPesquisa", new { IdAvaliacaoPesquisa = 514L });
            Chamada(alterada, "EXEC PROC_T_AvaliacaoPesquisaTraducao @IdAvaliacaoPesquisa", new { IdAvaliacaoPesquisa = 515L });
        }

        [Fact]
        public void AvaliacaoPesquisaRemovidoDoCurso_atualiza_usuarios_do_curso_online()
        {
            var online = _servico.Envie(new AvaliacaoPesquisaRemovidoDoCurso { IdAvaliacaoPesquisa = 516, IdCurso = 517, TipoCurso = 2 });
            var presencial = _servico.Envie(new AvaliacaoPesquisaRemovidoDoCurso { IdAvaliacaoPesquisa = 516, IdCurso = 518, TipoCurso = 1 });

            Assert.Equal("proc", Chamada(online, UsuariosDoCursoOnline, new { IdCursoOnline = 517L }).Tipo);
            Assert.DoesNotContain(presencial, p => p.Tipo == "proc");
        }

        [Fact]
        public void AvisoVaga_e_consumido_sem_trabalho()
        {
            // The message is consumed without producing any request.
            Assert.Empty(_servico.Envie(new AvisarVagaCurso()));
        }

        [Fact]
        public void ConfiguracaoCertificadoAlterada_recalcula_expiracao_pelo_tipo_do_curso()
        {
            // TipoCurso here is a string ("Online"/"Presencial"), and it is passed through
            // unchanged as the procedure parameter.
            var online = _servico.Envie(new ConfiguracaoCertificadoAlterada { IdCurso = 519, TipoCurso = "Online" });
            var presencial = _servico.Envie(new ConfiguracaoCertificadoAlterada { IdCurso = 520, TipoCurso = "Presencial" });

            // The comparison covers every captured request, not just EXEC ones, so online sends
            // exactly these two calls in this order. In this handler the users procedure is bound
            // with IdCurso, not IdCursoOnline.
            Assert.Equal(new[] { ExpiracaoCertificado, UsuariosDoCursoOnline }, online.Select(p => p.Sql));
            Chamada(online, ExpiracaoCertificado, new { IdCurso = 519L, TipoCurso = "Online" });
            Chamada(online, UsuariosDoCursoOnline, new { IdCurso = 519L });
            Assert.Single(presencial);
            Chamada(presencial, ExpiracaoCertificado, new { IdCurso = 520L, TipoCurso = "Presencial" });
        }

        [Fact]
        public void Conteudo_criado_ou_alterado_atualiza_acervo_traducao_visibilidade_e_o_calendario()
        {
            // W3 is on for the creation and off for the change. That is why only criado starts
            // with AcervoPdi while alterado starts with Hierarquia.
            IntegracaoW3("true");
            var criado = _servico.Envie(new ConteudoCriado { IdConteudo = 521 });
            IntegracaoW3("false");
            var alterado = _servico.Envie(new ConteudoAlterado { IdConteudo = 522 });

            Assert.Equal(new[] { AcervoPdi, ConteudoBase, ConteudosVisiveis }, Procedimentos(criado));
            // The content path of AcervoPdi binds IdDoCurso as null and the content id as
            // IdDoConteudo.
            Chamada(criado, AcervoPdi, new { IdDoCurso = Nulo, IdDoConteudo = 521L });
            Chamada(criado, ConteudoBase, new { IdConteudoBase = 521L });
            Chamada(criado, ConteudosVisiveis, new { IdConteudo = 521L });
            Assert.Equal(new[] { Hierarquia, ConteudoBase, ConteudosVisiveis }, Procedimentos(alterado));
            Chamada(alterado, ConteudoBase, new { IdConteudoBase = 522L });
            CalendarioConfirmado(alterado, "cb.Id in (522)");
        }

        [Fact]
        public void ConteudoExcluido_atualiza_acervo_e_traducao()
        {
            IntegracaoW3("true");
            var comW3 = _servico.Envie(new ConteudoExcluido { IdConteudo = 523 });
            IntegracaoW3("false");
            var semW3 = _servico.Envie(new ConteudoExcluido { IdConteudo = 524 });

            Chamada(comW3, AcervoPdi, new { IdDoCurso = Nulo, IdDoConteudo = 523L });
            Chamada(comW3, ConteudoBase, new { IdConteudoBase = 523L });
            Assert.DoesNotContain(semW3, p => p.Sql == AcervoPdi);
            Chamada(semW3, ConteudoBase, new { IdConteudoBase = 524L });
        }

        [Fact]
        public void ConteudosDasTrilhasAlterados_recalcula_status_por_trilha_e_o_calendario()
        {
            // Two trail ids yield one StatusProg per trail, with the user and course left null,
            // but a single calendar script naming both as "t.Id in (525, 526)".
            var pedidos = _servico.Envie(new ConteudosDasTrilhasAlterados { IdsDasTrilhas = new[] { 525, 526 } });

            Chamada(pedidos, StatusProg, new { IdUsuario = Nulo, IdCurso = Nulo, IdTrilha = 525L });
            Chamada(pedidos, StatusProg, new { IdUsuario = Nulo, IdCurso = Nulo, IdTrilha = 526L });
            CalendarioConfirmado(pedidos, "t.Id in (525, 526)");
        }

        [Fact]
        public void ConteudosDasTrilhasAlterados_com_lista_vazia_nada_envia()
        {
            // An empty id list sends nothing at all, not even a calendar script or transaction.
            Assert.Empty(_servico.Envie(new ConteudosDasTrilhasAlterados { IdsDasTrilhas = new int[0] }));
        }

        [Fact]
        public void CursoAlterado_atualiza_curso_e_o_calendario()
        {
            IntegracaoW3("true");
            var online = _servico.Envie(new CursoAlterado { IdCurso = 527, TipoCurso = 2 });
            IntegracaoW3("false");
            var presencial = _servico.Envie(new CursoAlterado { IdCurso = 528, TipoCurso = 1 });

            // Seven procedures in this order for an online course with W3 on. With W3 off,
            // AcervoPdi and ListaDeCursos vanish. For a TipoCurso 1 course, Pendencias and
            // NaoInscritos vanish as well.
            Assert.Equal(new[] { CursosVisiveis, AcervoPdi, ListaDeCursos, Hierarquia, CursoTraducao, Pendencias, NaoInscritos }, Procedimentos(online));
            Chamada(online, AcervoPdi, new { IdDoCurso = 527L, IdDoConteudo = Nulo });
            Chamada(online, Pendencias, new { IdUsuario = Nulo, IdCursoOnline = 527L });
            Chamada(online, NaoInscritos, new { IdUsuario = Nulo, IdCursoOnline = 527L });
            CalendarioConfirmado(online, "c.Id in (527)");
            Assert.Equal(new[] { CursosVisiveis, Hierarquia, CursoTraducao }, Procedimentos(presencial));
            Chamada(presencial, CursoTraducao, new { IdCurso = 528L });
            CalendarioConfirmado(presencial, "c.Id in (528)");
        }

        [Fact]
        public void CursoConcluido_recalcula_expiracao_status_pendencias_e_o_calendario_numa_transacao()
        {
            // The same user completes an online and an in-person course. Both commit a calendar
            // script naming course and user.
            var online = _servico.Envie(new CursoConcluido { IdCurso = 529, IdUsuario = 530, TipoCurso = 2 });
            var presencial = _servico.Envie(new CursoConcluido { IdCurso = 531, IdUsuario = 530, TipoCurso = 1 });

            var transacao = CalendarioConfirmado(online, "c.Id in (529)", "al.IdUsuario in (530)");
            // The message carries TipoCurso 2, yet the expiry procedure receives the string
            // "Online". It is sent as a bare procedure name.
            Assert.Equal("proc", Chamada(online, ExpiracaoCertificado, new { IdCurso = 529L, TipoCurso = "Online" }).Tipo);
            Chamada(online, StatusProg, new { IdUsuario = 530L, IdCurso = 529L, IdTrilha = Nulo });
            Chamada(online, Pendencias, new { IdUsuario = 530L, IdCursoOnline = 529L });
            // Every request for the online completion, commit included, carries the calendar's
            // transaction id.
            Assert.All(online, p => Assert.Equal(transacao, p.Transacao));
            Assert.DoesNotContain(presencial, p => p.Sql == Pendencias);
            Chamada(presencial, ExpiracaoCertificado, new { IdCurso = 531L, TipoCurso = "Presencial" });
            CalendarioConfirmado(presencial, "c.Id in (531)", "al.IdUsuario in (530)");
        }

        [Fact]
        public void CursoCriado_atualiza_curso_e_o_calendario_geral_numa_transacao()
        {
            IntegracaoW3("true");
            var online = _servico.Envie(new CursoCriado { IdCurso = 532, TipoCurso = 2 });
            IntegracaoW3("false");
            var presencial = _servico.Envie(new CursoCriado { IdCurso = 533, TipoCurso = 1 });

            // Creation runs Hierarquia first and ends with CargaHoraria, unlike CursoAlterado,
            // which starts with CursosVisiveis.
            Assert.Equal(new[] { Hierarquia, CursosVisiveis, AcervoPdi, ListaDeCursos, CursoTraducao, Pendencias, NaoInscritos, CargaHoraria }, Procedimentos(online));
            Chamada(online, AcervoPdi, new { IdDoCurso = 532L, IdDoConteudo = Nulo });
            Chamada(online, Pendencias, new { IdUsuario = Nulo, IdCursoOnline = 532L });
            Chamada(online, NaoInscritos, new { IdUsuario = Nulo, IdCursoOnline = 532L });
            var transacao = CalendarioConfirmado(online, "c.Id in (532)");
            // Only the EXEC requests are checked against the calendar's transaction here.
            Assert.All(online.Where(p => p.Sql.StartsWith("EXEC")), p => Assert.Equal(transacao, p.Transacao));
            Assert.Equal(new[] { Hierarquia, CursosVisiveis, CursoTraducao, CargaHoraria }, Procedimentos(presencial));
            CalendarioConfirmado(presencial, "c.Id in (533)");
        }

        [Fact]
        public void CursoEmAndamento_recalcula_status_pendencias_e_o_calendario()
        {
            // One message carries two user/course pairs with different TipoCurso.
            var pedidos = _servico.Envie(new CursoEmAndamento
            {
                CursosUsuariosAndamento = new[]
                {
                    new CursoUsuarioAndamento { IdUsuario = 534, IdCurso = 535, TipoCurso = 2 },
                    new CursoUsuarioAndamento { IdUsuario = 536, IdCurso = 537, TipoCurso = 1 }
                }
            });

            Chamada(pedidos, StatusProg, new { IdUsuario = 534L, IdCurso = 535L, IdTrilha = Nulo });
            Chamada(pedidos, StatusProg, new { IdUsuario = 536L, IdCurso = 537L, IdTrilha = Nulo });
            Chamada(pedidos, Pendencias, new { IdUsuario = 534L, IdCursoOnline = 535L });
            // Only the TipoCurso 2 pair (534, 535) produces Pendencias.
            Assert.Single(pedidos, p => p.Sql == Pendencias);
            // Both pairs are merged into a single calendar script listing both course ids and both
            // user ids.
            CalendarioConfirmado(pedidos, "c.Id in (535, 537)", "al.IdUsuario in (534, 536)");
        }

        [Fact]
        public void CursoExcluido_atualiza_acervo_e_traducao_numa_transacao()
        {
            IntegracaoW3("true");
            var comW3 = _servico.Envie(new CursoExcluido { IdCurso = 538 });
            IntegracaoW3("false");
            var semW3 = _servico.Envie(new CursoExcluido { IdCurso = 539 });

            // The translation request's transaction anchors the rest. AcervoPdi is searched only
            // among requests in that transaction, and that transaction must then be committed.
            var traducao = Chamada(comW3, CursoTraducao, new { IdCurso = 538L });
            Chamada(comW3.Where(p => p.Transacao == traducao.Transacao).ToList(), AcervoPdi, new { IdDoCurso = 538L, IdDoConteudo = Nulo });
            Assert.Contains(comW3, p => p.Tipo == "commit" && p.Transacao == traducao.Transacao);
            Assert.DoesNotContain(semW3, p => p.Sql == AcervoPdi);
            Chamada(semW3, CursoTraducao, new { IdCurso = 539L });
        }

        [Fact]
        public void DispensaRegistrada_recalcula_status_e_o_calendario_do_usuario()
        {
            // Same expectations as an absence: a status recalculation for the user and course,
            // plus a calendar script naming both.
            var pedidos = _servico.Envie(new DispensaRegistradaParaOUsuarioNoCurso { IdUsuario = 540, IdCurso = 541 });

            Chamada(pedidos, StatusProg, new { IdUsuario = 540L, IdCurso = 541L, IdTrilha = Nulo });
            CalendarioConfirmado(pedidos, "c.Id in (541)", "al.IdUsuario in (540)");
        }
    }
}
