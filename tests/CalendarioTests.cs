/*
 * Checks how events change the consolidated calendar tables, all through one Servico that xUnit
 * shares across the "Servico" collection. Each test seeds CalendarioGeralConsolidado and
 * CalendarioIndividualConsolidado rows and sends one event through Envie. It then either reads
 * back which rows remain or inspects the Pedido list that Envie returned, by Tipo (begin, batch,
 * rpc, commit), Sql, Transacao and named parameters. Each seeding test keeps to its own user id
 * block, such as 7100 to 7199, so other tests' rows stay outside its Restam range. Sending a base
 * event and asserting an empty list shows that only the derived events act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using br.ixvanor.produto.core.eventos.Produtos.CMS;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.core.eventos.Produtos.Survey;
using Xunit;

namespace br.ixvanor.produto.mensagens.consumidor.Tests
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel, so the shared database sees one
    /// event at a time.
    /// </summary>
    [Collection("Servico")]
    public class CalendarioTests
    {
        /// <summary>
        /// Compared by exact string equality, so this must match the procedure call text character
        /// for character.
        /// </summary>
        private const string AcervoPDI = "EXEC PROC_AtualizarIntegracaoW3AcervoPDI @IdDoCurso, @IdDoConteudo";

        private readonly Servico _servico;

        public CalendarioTests(Servico servico)
        {
            _servico = servico;
        }

        [Fact]
        public void AgendasExcluidas_remove_cada_agenda_dos_calendarios()
        {
            // Users 7103, 7107 and 7108 each get one row naming agenda 3, 7 or 8 in
            // Identificador4, beside a general row for the same agenda.
            foreach (var idAgenda in new[] { 3, 7, 8 })
            {
                Geral(7101, "Presencial", idAgenda: idAgenda);
                Individual(7100 + idAgenda, "CursoPresencialTrilha", 7101, i4: idAgenda);
            }

            _servico.Envie(new AgendasExcluidas { IdCurso = 7101, IdsAgendas = new[] { 3, 7 } });

            // Only agenda 8, absent from IdsAgendas, keeps its general row and its user 7108.
            Assert.Equal(new[] { 8 }, _servico.Consulte<int>("SELECT IdAgenda FROM CalendarioGeralConsolidado WHERE IdCurso = 7101"));
            Assert.Equal(new[] { 7108 }, Restam(7100, 7199));
        }

        [Fact]
        public void AulaInativada_remove_a_aula_e_suas_avaliacoes_e_outro_AulaEvento_nao()
        {
            Geral(7201, "Presencial", idAula: 1);
            Geral(7201, "Presencial", idAula: 2);
            // Evaluation rows reach course 7201 only through link 72011. The link sits in
            // Identificador2 and the lesson in Identificador3, while Identificador1 (9) has
            // nothing to do with the course.
            _servico.Execute("INSERT INTO CursoAvaliacaoPesquisa (Id, IdCurso) VALUES (72011, 7201)");
            Individual(7201, "CursoPresencialCatalogoAvaliacaoPesquisa", 9, 72011, 1);
            Individual(7202, "CursoPresencialCatalogoAvaliacaoPesquisa", 9, 72011, 2);
            // Course rows hold the course in Identificador1 and the lesson in Identificador2.
            Individual(7203, "CursoPresencialCatalogo", 7201, 1);
            Individual(7204, "CursoPresencialTrilha", 7201, 2);

            // The base AulaEvento must produce no request at all; only AulaInativada removes
            // anything.
            Assert.Empty(_servico.Envie(new AulaEvento { IdCurso = 7201, IdAula = 1 }));
            _servico.Envie(new AulaInativada { IdCurso = 7201, IdAula = 1 });

            Assert.Equal(new[] { 2 }, _servico.Consulte<int>("SELECT IdAula FROM CalendarioGeralConsolidado WHERE IdCurso = 7201"));
            // 7201 and 7203 pointed at lesson 1 and are gone; 7202 and 7204 point at lesson 2 and
            // stay.
            Assert.Equal(new[] { 7202, 7204 }, Restam(7200, 7299));
        }

        [Fact]
        public void AvaliacaoPesquisaExcluida_remove_a_avaliacao_e_outro_AvaliacaoPesquisaEvento_nao()
        {
            // Only the evaluation-typed rows for 7301, users 7301 and 7302, must go. 7303 carries
            // the same id under a course type, and 7304 names evaluation 7302.
            Individual(7301, "CursoOnlineCatalogoAvaliacaoPesquisa", 7301);
            Individual(7302, "AvaliacaoPesquisaTrilha", 7301);
            Individual(7303, "CursoOnlineCatalogo", 7301);
            Individual(7304, "AvaliacaoPesquisaTrilha", 7302);

            Assert.Empty(_servico.Envie(new AvaliacaoPesquisaEvento { IdAvaliacaoPesquisa = 7301 }));
            _servico.Envie(new AvaliacaoPesquisaExcluida { IdAvaliacaoPesquisa = 7301 });

            Assert.Equal(new[] { 7303, 7304 }, Restam(7300, 7399));
        }

        [Fact]
        public void AvaliacaoPesquisaRemovidoDoCurso_remove_da_aula_ou_do_curso_e_refaz_o_calendario_na_mesma_transacao()
        {
            // Link 74011 appears on four rows: 7401 with lesson 5, 7402 with lesson 6, 7403
            // without a lesson, and the online row 7404. 7405 uses another link, 74012.
            Individual(7401, "CursoPresencialCatalogoAvaliacaoPesquisa", 7401, 74011, 5);
            Individual(7402, "CursoPresencialTrilhaAvaliacaoPesquisa", 7401, 74011, 6);
            Individual(7403, "CursoPresencialCatalogoAvaliacaoPesquisa", 7401, 74011);
            Individual(7404, "CursoOnlineTrilhaAvaliacaoPesquisa", 7401, 74011);
            Individual(7405, "CursoOnlineCatalogoAvaliacaoPesquisa", 7401, 74012);

            var pedidos = _servico.Envie(new AvaliacaoPesquisaRemovidoDoCurso { IdAvaliacaoPesquisa = 7401, IdCursoAvaliacaoPesquisa = 74011, IdAula = 5, IdCurso = 740, TipoCurso = 1 });

            // Lesson 5 takes away 7401 and the online row 7404, leaving the lesson 6 row, the
            // lessonless presential row and the other link's row.
            Assert.Equal(new[] { 7402, 7403, 7405 }, Restam(7400, 7499));
            // The single rpc delete on the individual table must share its transaction with the
            // committed rebuild script for course 740, the event's IdCurso.
            var exclusao = pedidos.Single(p => p.Sql.Contains("delete from CalendarioIndividualConsolidado") && p.Tipo == "rpc");
            Assert.Equal(exclusao.Transacao, ScriptConfirmado(pedidos, "and c.Id in (740)").Transacao);

            // With IdAula 0 the lessonless row 7403 goes as well, while 7402, tied to lesson 6,
            // still stays.
            _servico.Envie(new AvaliacaoPesquisaRemovidoDoCurso { IdAvaliacaoPesquisa = 7401, IdCursoAvaliacaoPesquisa = 74011, IdAula = 0, IdCurso = 740, TipoCurso = 1 });

            Assert.Equal(new[] { 7402, 7405 }, Restam(7400, 7499));
        }

        [Fact]
        public void ConteudoConcluido_remove_o_conteudo_so_do_usuario()
        {
            // Identificador3 only labels the rows: 1 is user 75001 on content 7501, 2 is another
            // user on it, and 3 is the same user on content 7502.
            Individual(75001, "CMSTrilha", 7501, i3: 1);
            Individual(75002, "CMSTrilha", 7501, i3: 2);
            Individual(75001, "CMSTrilha", 7502, i3: 3);

            _servico.Envie(new ConteudoConcluido { IdConteudo = 7501, IdUsuario = 75001 });

            // Only label 1 goes, so the removal is limited to that user and that content together.
            Assert.Equal(new[] { 2, 3 }, _servico.Consulte<int>("SELECT Identificador3 FROM CalendarioIndividualConsolidado WHERE Identificador1 IN (7501, 7502) ORDER BY Identificador3"));
        }

        [Fact]
        public void ConteudoExcluido_ou_inativado_atualiza_a_integracao_se_houver_e_remove_o_conteudo()
        {
            Individual(7601, "CMSTrilha", 7601);
            Individual(7602, "CMSTrilha", 7602);
            Individual(7603, "CMSTrilha", 7603);

            // The integration setting is on for the exclusion and off for the inactivation, so
            // only the first must call the AcervoPDI procedure.
            Integracao("true");
            var excluido = _servico.Envie(new ConteudoExcluido { IdConteudo = 7601 });
            Integracao("false");
            var inativado = _servico.Envie(new ConteudoInativado { IdConteudo = 7602 });

            // A content exclusion passes no course, hence the null IdDoCurso, and the content id
            // is expected as a long, 7601L, not an int.
            var acervo = Confirmado(excluido, p => p.Sql == AcervoPDI);
            Assert.Null(acervo["IdDoCurso"]);
            Assert.Equal(7601L, acervo["IdDoConteudo"]);
            Assert.DoesNotContain(inativado, p => p.Sql == AcervoPDI);
            // Both 7601 and 7602 lose their rows whatever the setting; 7603 was never named.
            Assert.Equal(new[] { 7603 }, Restam(7600, 7699));
        }

        [Fact]
        public void CursoInativado_ou_excluido_atualiza_a_integracao_se_houver_e_remove_o_curso_numa_transacao()
        {
            // Three courses with one general row each; 7703 is never named and must keep
            // everything.
            Geral(7701, "Online", idTurma: 1);
            Geral(7702, "Presencial", idTurma: 2);
            Geral(7703, "Online", idTurma: 3);
            _servico.Execute("INSERT INTO CursoAvaliacaoPesquisa (Id, IdCurso) VALUES (77011, 7701)");
            Individual(7701, "CursoOnlineCatalogoAvaliacaoPesquisa", 9, 77011);
            Individual(7702, "CursoPresencialCatalogo", 7701);
            // Besides the evaluation row linked through 77011 and the course row, user 7703 holds
            // an AprovacoesPendentes row with 7701 in Identificador1. It is not a course row and
            // must survive.
            Individual(7703, "AprovacoesPendentes", 7701);
            Individual(7704, "CursoOnlineTrilha", 7702);
            Individual(7705, "CursoOnlineTrilha", 7703);

            Integracao("true");
            var inativado = _servico.Envie(new CursoInativado { IdCurso = 7701 });
            Integracao("false");
            var excluido = _servico.Envie(new CursoExcluido { IdCurso = 7702 });

            // Here the course id is the long 7701L and the content id is null, the reverse of the
            // content test above.
            var acervo = inativado.Single(p => p.Sql == AcervoPDI);
            Assert.Equal(7701L, acervo["IdDoCurso"]);
            Assert.Null(acervo["IdDoConteudo"]);
            // The inactivation is exactly seven requests in this order, with the procedure call
            // among the rpc ones. Every one of them carries the transaction of the first, the
            // begin.
            Assert.Equal(new[] { "begin", "batch", "rpc", "batch", "rpc", "rpc", "commit" }, inativado.Select(p => p.Tipo));
            Assert.All(inativado, p => Assert.Equal(inativado[0].Transacao, p.Transacao));
            Assert.DoesNotContain(excluido, p => p.Sql == AcervoPDI);
            // Inactivation and exclusion both clear the general rows, whether the course was
            // online or presential.
            Assert.Equal(new[] { 7703 }, _servico.Consulte<int>("SELECT IdCurso FROM CalendarioGeralConsolidado WHERE IdCurso IN (7701, 7702, 7703)"));
            Assert.Equal(new[] { 7703, 7705 }, Restam(7700, 7799));
        }

        [Fact]
        public void TurmaOnlineExcluida_remove_a_turma_e_outro_TurmaOnlineEvento_nao()
        {
            Geral(7801, "Online", idTurma: 1);
            // A presential class also numbered 1 must survive: only online class 1 of course 7801
            // goes. Ordered by IdTurma, what remains is Presencial (class 1) then Online (class
            // 2).
            Geral(7801, "Presencial", idTurma: 1);
            Geral(7801, "Online", idTurma: 2);
            Individual(7801, "CursoOnlineCatalogo", 7801, 1);
            Individual(7802, "CursoOnlineTrilha", 7801, 1);
            Individual(7803, "CursoOnlineTrilha", 7801, 2);

            Assert.Empty(_servico.Envie(new TurmaOnlineEvento { IdCursoOnline = 7801, IdTurma = 1 }));
            _servico.Envie(new TurmaOnlineExcluida { IdCursoOnline = 7801, IdTurma = 1 });

            Assert.Equal(new[] { "Presencial", "Online" }, _servico.Consulte<string>("SELECT Tipo FROM CalendarioGeralConsolidado WHERE IdCurso = 7801 ORDER BY IdTurma"));
            Assert.Equal(new[] { 7803 }, Restam(7800, 7899));
        }

        [Fact]
        public void TurmaPresencialInativada_remove_a_turma_e_suas_agendas_e_a_ativada_nao()
        {
            // Agenda 79011 belongs to class 79001 and 79012 to 79002. Catalogue rows name the
            // class in Identificador3 and trail rows name the agenda in Identificador4, so 7903
            // can only be reached through the Agenda table.
            _servico.Execute("INSERT INTO Agenda (Id, IdTurmaPresencial) VALUES (79011, 79001), (79012, 79002)");
            Geral(7901, "Presencial", idTurma: 79001);
            Geral(7901, "Presencial", idTurma: 79002);
            Individual(7901, "CursoPresencialCatalogo", 7901, i3: 79001);
            Individual(7902, "CursoPresencialCatalogo", 7901, i3: 79002);
            Individual(7903, "CursoPresencialTrilha", 7901, i4: 79011);
            Individual(7904, "CursoPresencialTrilha", 7901, i4: 79012);

            var ativada = _servico.Envie(new TurmaPresencialAtivada { IdCursoPresencial = 7901, IdTurma = 79001 });
            // Activation may send script batches but must call no procedure; its effect is checked
            // in TurmaPresencialAtivada_refaz_os_calendarios_do_curso.
            Assert.DoesNotContain(ativada, p => p.Tipo == "rpc");
            _servico.Envie(new TurmaPresencialInativada { IdCursoPresencial = 7901, IdTurma = 79001 });

            Assert.Equal(new[] { 79002 }, _servico.Consulte<int>("SELECT IdTurma FROM CalendarioGeralConsolidado WHERE IdCurso = 7901"));
            // Class 79001 and its agenda 79011 take users 7901 and 7903 with them.
            Assert.Equal(new[] { 7902, 7904 }, Restam(7900, 7999));
        }

        [Fact]
        public void AlteradosPossiveisAprovadores_refaz_as_aprovacoes_pendentes_so_com_as_duas_listas()
        {
            // Old {8001, 8002} and current {8002, 8003} merge into 8001, 8002, 8003, each once.
            // That same list must fill both the IdUsuario and the au.IdUsuario filters of one
            // committed script.
            ScriptConfirmado(_servico.Envie(new AlteradosPossiveisAprovadoresDaSolicitacao { IdsDosAntigosAprovadores = new[] { 8001, 8002 }, IdsDosAprovadoresAtuais = new[] { 8002, 8003 } }),
                "and IdUsuario in (8001, 8002, 8003)", "and au.IdUsuario in (8001, 8002, 8003)");

            // With an empty old list nothing at all is sent, although a current approver, 8004, is
            // given.
            Assert.Empty(_servico.Envie(new AlteradosPossiveisAprovadoresDaSolicitacao { IdsDosAntigosAprovadores = new int[0], IdsDosAprovadoresAtuais = new[] { 8004 } }));
        }

        [Fact]
        public void AulaRealizada_refaz_o_calendario_do_usuario_no_curso()
        {
            // The rebuild script must be limited to course 8101 and user 8102.
            ScriptConfirmado(_servico.Envie(new AulaRealizada { IdCurso = 8101, IdUsuario = 8102 }), "and Identificador1 in (8101)", "and IdUsuario in (8102)");
        }

        [Fact]
        public void CursoRealizado_refaz_o_calendario_do_usuario_no_curso_presencial_ou_online()
        {
            // TipoCurso 1 selects the presential catalogue and 2 the online one, each with the
            // course in Identificador1 and the user in IdUsuario.
            ScriptConfirmado(_servico.Envie(new CursoRealizado { IdCurso = 8201, IdUsuario = 8202, TipoCurso = 1 }),
                "'CursoPresencialCatalogo' as TipoConteudo", "and Identificador1 in (8201)", "and IdUsuario in (8202)");
            ScriptConfirmado(_servico.Envie(new CursoRealizado { IdCurso = 8203, IdUsuario = 8204, TipoCurso = 2 }),
                "'CursoOnlineCatalogo' as TipoConteudo", "and Identificador1 in (8203)", "and IdUsuario in (8204)");
        }

        [Fact]
        public void Solicitacoes_com_fluxo_de_aprovacao_refazem_as_aprovacoes_pendentes()
        {
            // Each of the five events rebuilds pending approvals for exactly the approver ids it
            // carries. The last one reads them from IdsDeTodosOsPossiveisAprovadores instead of
            // IdsDosAprovadores.
            ScriptConfirmado(_servico.Envie(new SolicitacaoComFluxoDeAprovacaoCriada { IdsDosAprovadores = new[] { 8301, 8302 } }), "and au.IdUsuario in (8301, 8302)");
            ScriptConfirmado(_servico.Envie(new SolicitacaoComFluxoDeAprovacaoAprovada { IdsDosAprovadores = new[] { 8303 } }), "and au.IdUsuario in (8303)");
            ScriptConfirmado(_servico.Envie(new SolicitacaoComFluxoDeAprovacaoReprovada { IdsDosAprovadores = new[] { 8304 } }), "and au.IdUsuario in (8304)");
            ScriptConfirmado(_servico.Envie(new SolicitacaoComFluxoDeAprovacaoCancelada { IdsDosAprovadores = new[] { 8305 } }), "and au.IdUsuario in (8305)");
            ScriptConfirmado(_servico.Envie(new SolicitacoesDeInscricaoDaTurmaExcluidas { IdsDeTodosOsPossiveisAprovadores = new[] { 8306, 8307 } }), "and au.IdUsuario in (8306, 8307)");
        }

        [Fact]
        public void TurmaPresencialAtivada_refaz_os_calendarios_do_curso()
        {
            // Activation clears the general rows of course 8401 and rebuilds its individual rows,
            // both in the same committed script.
            ScriptConfirmado(_servico.Envie(new TurmaPresencialAtivada { IdCursoPresencial = 8401, IdTurma = 8402 }),
                "delete from CalendarioGeralConsolidado where IdCurso in (8401)", "and Identificador1 in (8401)");
        }

        [Fact]
        public void Usuarios_adicionados_ou_removidos_da_avaliacao_refazem_ou_removem_suas_linhas()
        {
            // Additions filter the evaluation by equality and the users through u.IdPessoa.
            // Removals keep the equality on Identificador1 and filter the users by IdUsuario.
            ScriptConfirmado(_servico.Envie(new UsuariosAdicionadosNaAvaliacaoOuPesquisa { IdDaAvaliacaoOuPesquisa = 8501, IdsDosUsuarios = new[] { 8502, 8503 } }),
                "and Identificador1 = 8501", "and ap.Id = 8501", "and u.IdPessoa in (8502, 8503)");
            ScriptConfirmado(_servico.Envie(new UsuariosRemovidosDaAvaliacaoOuPesquisa { IdDaAvaliacaoOuPesquisa = 8504, IdsDosUsuarios = new[] { 8505 } }),
                "and Identificador1 = 8504", "and IdUsuario in (8505)");
        }

        /// <summary>
        /// The one request that matches and was sent inside a transaction, which was then committed.
        /// </summary>
        private static Pedido Confirmado(List<Pedido> pedidos, Func<Pedido, bool> qual)
        {
            // Single fails the test when no request or more than one request matches; requests
            // without a transaction never match.
            var pedido = pedidos.Single(p => qual(p) && p.Transacao != null);
            // The search starts at the request itself, so only a commit of the same transaction
            // sent after it counts.
            Assert.Contains(pedidos.Skip(pedidos.IndexOf(pedido)), p => p.Tipo == "commit" && p.Transacao == pedido.Transacao);
            return pedido;
        }

        /// <summary>
        /// The calendar script that holds every fragment, sent in a committed transaction.
        /// </summary>
        private static Pedido ScriptConfirmado(List<Pedido> pedidos, params string[] trechos)
        {
            // A batch matches only when its Sql contains every fragment, each checked as an
            // ordinal, case-sensitive substring.
            return Confirmado(pedidos, p => p.Tipo == "batch" && trechos.All(p.Sql.Contains));
        }

        private List<int> Restam(int de, int ate)
        {
            // BETWEEN includes both ends. The sorted user ids come back one per row, so a user
            // with two rows appears twice.
            return _servico.Consulte<int>("SELECT IdUsuario FROM CalendarioIndividualConsolidado WHERE IdUsuario BETWEEN @de AND @ate ORDER BY IdUsuario", new { de, ate });
        }

        private void Individual(int idUsuario, string tipoConteudo, int? i1 = null, int? i2 = null, int? i3 = null, int? i4 = null)
        {
            // Identifiers left out are passed as null, which the tests read as the row having no
            // lesson, class or agenda.
            _servico.Execute("INSERT INTO CalendarioIndividualConsolidado (IdUsuario, TipoConteudo, Identificador1, Identificador2, Identificador3, Identificador4) VALUES (@idUsuario, @tipoConteudo, @i1, @i2, @i3, @i4)",
                new { idUsuario, tipoConteudo, i1, i2, i3, i4 });
        }

        private void Geral(int idCurso, string tipo, int? idTurma = null, int? idAgenda = null, int? idAula = null)
        {
            _servico.Execute("INSERT INTO CalendarioGeralConsolidado (IdCurso, Tipo, IdTurma, IdAgenda, IdAula) VALUES (@idCurso, @tipo, @idTurma, @idAgenda, @idAula)",
                new { idCurso, tipo, idTurma, idAgenda, idAula });
        }

        private void Integracao(string valor)
        {
            // Deleting first leaves a single PossuiIntegracaoW3 row, so repeated calls switch the
            // value instead of adding rows.
            _servico.Execute("DELETE FROM Configuracao WHERE Chave = 'PossuiIntegracaoW3'");
            _servico.Execute("INSERT INTO Configuracao (Grupo, Chave, Valor, Descricao) VALUES ('Integracao', 'PossuiIntegracaoW3', @valor, NULL)", new { valor });
        }
    }
}
