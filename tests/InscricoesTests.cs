/*
 * Checks which database calls the enrolment and course consumers make for each message. Every test
 * sends one message through the shared Servico, gets back the ordered list of Pedido calls, and
 * asserts on their SQL, parameters, Resultado and transaction. AssertStatus checks the per-user
 * status procedure and AssertCalendario the single calendar script and its commit. Tests then
 * compare transactions to show that steps commit together. LinhaDoLog covers the two messages that
 * only write to the log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using br.ixvanor.produto.core.eventos.Produtos.Survey;
using Xunit;

namespace br.ixvanor.produto.mensagens.consumidor.Tests
{
    [Collection("Servico")]
    public class InscricoesTests
    {
        /// <summary>
        /// Matched by exact text, so the status and pending filters count only calls with this SQL.
        /// </summary>
        private const string StatusProg = "EXEC PROC_UsuarioCursoStatusProg @IdUsuario, @IdCurso, @IdTrilha";
        private const string Pendencias = "EXEC PROC_RelCursoOnlineUsuarioPend @IdUsuario, @IdCursoOnline";
        private readonly Servico _servico;

        public InscricoesTests(Servico servico)
        {
            _servico = servico;
        }

        /// <summary>
        /// The status procedure once per user, in that order, with the course and the trail given.
        /// </summary>
        private static List<Pedido> AssertStatus(List<Pedido> pedidos, long? idCurso, long? idTrilha, params long?[] idsDosUsuarios)
        {
            var status = pedidos.Where(p => p.Sql == StatusProg).ToList();
            // Cast<object> is needed because the indexer returns object. A boxed long? with a
            // value equals the boxed long in the call, so both order and values must match; a
            // single (long?)null expects one call with no user.
            Assert.Equal(idsDosUsuarios.Cast<object>(), status.Select(p => p["IdUsuario"]));
            Assert.All(status, p =>
            {
                // Every status call must report "recorded" and carry the given course and trail,
                // null included.
                Assert.Equal("recorded", p.Resultado);
                Assert.Equal(idCurso, p["IdCurso"]);
                Assert.Equal(idTrilha, p["IdTrilha"]);
            });
            return status;
        }

        /// <summary>
        /// The calendar script with the given pieces of text reached the stand-in inside a
        /// transaction that was committed; returns that transaction.
        /// </summary>
        private static string AssertCalendario(List<Pedido> pedidos, params string[] trechos)
        {
            // Single also fails if the calendar script appears twice or not at all.
            var script = pedidos.Single(p => p.Sql.Contains("delete from CalendarioIndividualConsolidado"));
            Assert.All(trechos, t => Assert.Contains(t, script.Sql));
            // The null check stops a null transaction from matching a commit that has no
            // transaction either.
            Assert.NotNull(script.Transacao);
            Assert.Contains(pedidos, p => p.Tipo == "commit" && p.Transacao == script.Transacao);
            return script.Transacao;
        }

        /// <summary>
        /// Sends a message that must produce no database calls and returns the one new log line
        /// mentioning ConsumidorInscricaoAutomatica. The file length is taken before the send, so
        /// only text this message appended is read; a missing file counts as length 0.
        /// FileShare.ReadWrite lets the file be opened while the logger may still hold it for
        /// writing. Lines are split on '\n' alone, so a trailing '\r' can remain, which is why
        /// callers trim the end.
        /// </summary>
        private string LinhaDoLog(object mensagem)
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "consumidor-testes.log");
            var antes = File.Exists(log) ? new FileInfo(log).Length : 0;
            Assert.Empty(_servico.Envie(mensagem));
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(antes, SeekOrigin.Begin);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd().Split('\n').Single(l => l.Contains("ConsumidorInscricaoAutomatica"));
            }
        }

        [Fact]
        public void InscricaoAutomaticaComFalha_registra_o_erro_no_log()
        {
            var linha = LinhaDoLog(new InscricaoAutomaticaComFalha { TipoConteudo = "Curso", IdConteudo = 42, MensagemErro = "timeout" });

            // The level is expected to start right after the line's first 24 characters.
            Assert.StartsWith("ERROR", linha.Substring(24));
            Assert.EndsWith("Algo deu errado na inscrição automática do conteúdo: Curso - 42 --- Erro: timeout", linha.TrimEnd());
        }

        [Fact]
        public void InscricaoAutomaticaComSucesso_registra_em_depuracao_no_log()
        {
            var linha = LinhaDoLog(new InscricaoAutomaticaComSucesso { TipoConteudo = "Trilha", IdConteudo = 7 });

            Assert.StartsWith("DEBUG", linha.Substring(24));
            Assert.EndsWith("Inscrição automática concluída com sucesso do conteúdo: Trilha - 7", linha.TrimEnd());
        }

        [Fact]
        public void InscricaoDeUsuariosEmCursoPresencialAlterada_atualiza_status_e_calendario_numa_transacao()
        {
            var pedidos = _servico.Envie(new InscricaoDeUsuariosEmCursoPresencialAlterada { IdCursoPresencial = 601, IdsDosUsuarios = new[] { 1, 2 } });

            var status = AssertStatus(pedidos, 601L, null, 1L, 2L);
            var transacao = AssertCalendario(pedidos, "and c.Id in (601)", "and u.IdPessoa in (1, 2)");
            // The status calls run in the calendar script's transaction, so they commit with it.
            Assert.All(status, p => Assert.Equal(transacao, p.Transacao));
        }

        [Fact]
        public void ObrigarOuDesobrigarAvaliacao_recalcula_status_so_com_o_modulo_lms()
        {
            var mensagem = new ObrigarOuDesobrigarAvaliacao
            {
                Itens = new[] { new Item { IdUsuarioLogado = 3, idCursoContexto = 602 }, new Item { IdUsuarioLogado = 4 } }
            };

            // The same message is sent once with the lms module on and once after Modulos() with
            // no names.
            _servico.Modulos("lms");
            var comLms = _servico.Envie(mensagem);
            _servico.Modulos();
            var semLms = _servico.Envie(mensagem);

            // With lms both items get a status call, with course and trail null even though item 3
            // carries course 602.
            AssertStatus(comLms, null, null, 3L, 4L);
            Assert.Empty(semLms.Where(p => p.Sql == StatusProg));
            // In both runs only item 3, the one with a course, gets the pending call, so that step
            // does not depend on the module.
            foreach (var pedidos in new[] { comLms, semLms })
            {
                var pendencia = pedidos.Single(p => p.Sql == Pendencias);
                Assert.Equal(3L, pendencia["IdUsuario"]);
                Assert.Equal(602L, pendencia["IdCursoOnline"]);
            }
        }

        [Fact]
        public void PresencaRegistradaParaUsuarioNoCurso_atualiza_status_e_calendario()
        {
            var pedidos = _servico.Envie(new PresencaRegistradaParaUsuarioNoCurso { IdCurso = 603, IdUsuario = 5 });

            AssertStatus(pedidos, 603L, null, 5L);
            AssertCalendario(pedidos, "and c.Id in (603)", "and u.IdPessoa in (5)");
        }

        [Fact]
        public void StatusDoUsuarioNoCursoAlterado_atualiza_pendencias_so_do_curso_online()
        {
            // TipoCurso 2 is handled as online and 1 as presencial: only the online run calls the
            // pending procedure, while both update status and calendar.
            var online = _servico.Envie(new StatusDoUsuarioNoCursoAlterado { IdCurso = 604, IdUsuario = 6, TipoCurso = 2 });
            var presencial = _servico.Envie(new StatusDoUsuarioNoCursoAlterado { IdCurso = 605, IdUsuario = 6, TipoCurso = 1 });

            AssertStatus(online, 604L, null, 6L);
            var pendencia = online.Single(p => p.Sql == Pendencias);
            Assert.Equal(6L, pendencia["IdUsuario"]);
            Assert.Equal(604L, pendencia["IdCursoOnline"]);
            AssertCalendario(online, "and c.Id in (604)", "and u.IdPessoa in (6)");
            AssertStatus(presencial, 605L, null, 6L);
            Assert.DoesNotContain(presencial, p => p.Sql == Pendencias);
            AssertCalendario(presencial, "and c.Id in (605)", "and u.IdPessoa in (6)");
        }

        [Fact]
        public void SubtrilhasDaTrilhaAlteradas_atualiza_status_e_calendario_da_trilha()
        {
            var pedidos = _servico.Envie(new SubtrilhasDaTrilhaAlteradas { IdTrilha = 606 });

            // The cast makes a single null element; a bare null would bind as the params array
            // itself.
            AssertStatus(pedidos, null, 606L, (long?)null);
            AssertCalendario(pedidos, "and t.Id in (606)");
            // The end-of-trail and end-of-subtrail evaluations carry the trail id that the trail
            // delete matches in Identificador3, so a rebuild replaces them.
            var script = pedidos.Single(p => p.Sql.Contains("delete from CalendarioIndividualConsolidado")).Sql;
            // (Sub)? matches both evaluation types and {5} skips exactly five aliased columns, so
            // Identificador3 must be the sixth column after TipoConteudo; a count of 2 means each
            // type appears once in that shape.
            Assert.Equal(2, Regex.Matches(script, @"'AvaliacaoPesquisaFinal(Sub)?Trilha' as TipoConteudo,(\s+\S+ as \w+,){5}\s+ut\.IdTrilha as Identificador3,").Count);
        }

        [Fact]
        public void TrilhaAlterada_inscreve_os_usuarios_do_publico_alvo_e_atualiza_o_calendario()
        {
            _servico.Execute("INSERT INTO Trilha (Id, Tipo, Status, Visibilidade) VALUES (607, 'Carreira', 'Ativo', 'Publica')");
            _servico.Execute("INSERT INTO TrilhaEmpresa (Id, IdTrilha) VALUES (607, 607)");
            _servico.Execute("INSERT INTO TrilhaEmpresaIndicadoPara (IdTrilhaEmpresa, IdPublicoAlvo) VALUES (607, 607)");
            // Hierarchy 607.01. sits under 607. and 609. is outside it; users 17, 18 and 19 are
            // open members of 607, 608 and 609.
            _servico.Execute("INSERT INTO PublicoAlvo (Id, Hierarquia) VALUES (607, '607.'), (608, '607.01.'), (609, '609.')");
            _servico.Execute("INSERT INTO UsuarioPublicoAlvo (IdPublicoAlvo, IdUsuario, DataFinal) VALUES (607, 17, NULL), (608, 18, NULL), (609, 19, NULL)");

            var pedidos = _servico.Envie(new TrilhaAlterada { IdTrilha = 607 });

            // The three procedures must appear in exactly this order, with no other EXEC calls.
            Assert.Equal(new[] { "EXEC PROC_AtualizarIdsTrilhasVisiveis NULL, @IdTrilha", "EXEC PROC_AtualizaHierarquiaPublicosAlvo", "EXEC PROC_T_TrilhaTraducao @IdTrilha" },
                pedidos.Where(p => p.Sql.StartsWith("EXEC")).Select(p => p.Sql));
            var inscricao = pedidos.Single(p => p.Sql.Contains("INSERT INTO UsuariosTrilha"));
            Assert.Equal("ran", inscricao.Resultado);
            Assert.Equal(607L, inscricao["IdTrilha"]);
            Assert.NotNull(inscricao["InscritoEm"]);
            // Users 17 and 18 are enrolled as AIniciar with a date, so the member of the child
            // public is included and user 19 is not.
            Assert.Equal(new[] { 17, 18 }, _servico.Consulte<int>("SELECT IdUsuario FROM UsuariosTrilha WHERE IdTrilha = 607 AND Status = 'AIniciar' AND InscritoEm IS NOT NULL ORDER BY IdUsuario"));
            AssertCalendario(pedidos, "and t.Id in (607)");
        }

        [Fact]
        public void TurmaCriadaOuAlterada_atualiza_traducao_e_calendario_numa_transacao()
        {
            var online = _servico.Envie(new TurmaCadastradaOuAlterada { IdCurso = 608, IdTurma = 8, TipoCurso = 2 });
            var presencial = _servico.Envie(new TurmaCadastradaOuAlterada { IdCurso = 609, IdTurma = 9, TipoCurso = 1 });

            // Each translation procedure shares the calendar script's transaction, keyed by the
            // turma id.
            var traducaoOnline = online.Single(p => p.Sql == "EXEC PROC_T_TurmaOnlineTraducao @IdTurmaOnline");
            Assert.Equal(8L, traducaoOnline["IdTurmaOnline"]);
            Assert.Equal(AssertCalendario(online, "and c.Id in (608)"), traducaoOnline.Transacao);
            var traducaoPresencial = presencial.Single(p => p.Sql == "EXEC PROC_T_TurmaPresencialTraducao @IdTurmaPresencial");
            Assert.Equal(9L, traducaoPresencial["IdTurmaPresencial"]);
            Assert.Equal(AssertCalendario(presencial, "and c.Id in (609)"), traducaoPresencial.Transacao);
        }

        [Fact]
        public void TurmaCriadaOuAlterada_de_outro_tipo_confirma_a_traducao_presencial_sem_script()
        {
            var pedidos = _servico.Envie(new TurmaCadastradaOuAlterada { IdCurso = 630, IdTurma = 30, TipoCurso = 3 });

            var traducao = pedidos.Single(p => p.Sql == "EXEC PROC_T_TurmaPresencialTraducao @IdTurmaPresencial");
            Assert.Equal(30L, traducao["IdTurmaPresencial"]);
            // Any other TipoCurso, here 3, falls to the presencial translation, and the whole call
            // list is that call between BEGIN and COMMIT, with no calendar script.
            Assert.Equal(new[] { "BEGIN TRANSACTION", traducao.Sql, "COMMIT TRANSACTION" }, pedidos.Select(p => p.Sql));
            // The commit is the last call and belongs to the translation's transaction.
            Assert.Equal(traducao.Transacao, pedidos.Last().Transacao);
        }

        [Fact]
        public void UsuariosAdicionadosACursoOnline_atualiza_status_pendencias_e_calendario_numa_transacao()
        {
            var pedidos = _servico.Envie(new UsuariosAdicionadosACursoOnline { IdCursoOnline = 610, IdsDosUsuarios = new[] { 7, 8 } });

            var status = AssertStatus(pedidos, 610L, null, 7L, 8L);
            var pendencias = pedidos.Where(p => p.Sql == Pendencias).ToList();
            // Pending calls follow the user list in order, one per user.
            Assert.Equal(new object[] { 7L, 8L }, pendencias.Select(p => p["IdUsuario"]));
            Assert.All(pendencias, p => Assert.Equal(610L, p["IdCursoOnline"]));
            var transacao = AssertCalendario(pedidos, "and c.Id in (610)", "and u.IdPessoa in (7, 8)");
            // Status, pending and calendar steps all run in the one committed transaction.
            Assert.All(status.Concat(pendencias), p => Assert.Equal(transacao, p.Transacao));
        }

        [Fact]
        public void UsuariosAdicionadosACursoOnlineInscricaoAutomatica_atualiza_pendencias_e_status_do_curso()
        {
            var pedidos = _servico.Envie(new UsuariosAdicionadosACursoOnlineInscricaoAutomatica { IdCursoOnline = 611 });

            var pendencia = pedidos.Single(p => p.Sql == Pendencias);
            // The automatic enrolment passes no user to either procedure, only the course.
            Assert.Null(pendencia["IdUsuario"]);
            Assert.Equal(611L, pendencia["IdCursoOnline"]);
            var status = AssertStatus(pedidos, 611L, null, (long?)null).Single();
            // The pending procedure must be called before the status procedure.
            Assert.True(pedidos.IndexOf(pendencia) < pedidos.IndexOf(status));
            Assert.NotNull(status.Transacao);
            Assert.Equal(status.Transacao, pendencia.Transacao);
            Assert.Contains(pedidos, p => p.Tipo == "commit" && p.Transacao == status.Transacao);
        }

        [Fact]
        public void UsuariosAdicionadosACursoPresencial_atualiza_status_e_calendario_numa_transacao()
        {
            var pedidos = _servico.Envie(new UsuariosAdicionadosACursoPresencial { IdCursoPresencial = 612, IdsDosUsuarios = new[] { 9, 10 } });

            var status = AssertStatus(pedidos, 612L, null, 9L, 10L);
            var transacao = AssertCalendario(pedidos, "and c.Id in (612)", "and u.IdPessoa in (9, 10)");
            Assert.All(status, p => Assert.Equal(transacao, p.Transacao));
        }

        [Fact]
        public void UsuariosRemovidosDeAulaPresencial_atualiza_status_e_calendario()
        {
            var pedidos = _servico.Envie(new UsuariosRemovidosDeAulaPresencial { IdCursoPresencial = 613, IdsDosUsuarios = new[] { 11, 12 } });

            AssertStatus(pedidos, 613L, null, 11L, 12L);
            AssertCalendario(pedidos, "and c.Id in (613)", "and u.IdPessoa in (11, 12)");
        }

        [Fact]
        public void UsuariosRemovidosDeCursoOnline_atualiza_status_pendencias_vinculo_e_calendario()
        {
            var pedidos = _servico.Envie(new UsuariosRemovidosDeCursoOnline { IdCursoOnline = 614, IdsDosUsuarios = new[] { 13, 14 } });

            AssertStatus(pedidos, 614L, null, 13L, 14L);
            var pendencias = pedidos.Where(p => p.Sql == Pendencias).ToList();
            Assert.Equal(new object[] { 13L, 14L }, pendencias.Select(p => p["IdUsuario"]));
            Assert.All(pendencias, p => Assert.Equal(614L, p["IdCursoOnline"]));
            // This procedure is recorded by name alone, without EXEC, so it is matched on that
            // exact text.
            var vinculos = pedidos.Where(p => p.Sql == "PROC_AtualizarUsuarioEmRelCursoOnlineUsuarios").ToList();
            Assert.Equal(new object[] { 13L, 14L }, vinculos.Select(p => p["IdUsuario"]));
            Assert.All(vinculos, p => Assert.Equal(614L, p["IdCursoOnline"]));
            // The removal script filters on Identificador1 and IdUsuario, not on c.Id and
            // u.IdPessoa as the addition scripts do.
            AssertCalendario(pedidos, "and Identificador1 in (614)", "and IdUsuario in (13, 14)");
        }

        [Fact]
        public void UsuariosRemovidosDeCursoPresencial_atualiza_status_e_calendario()
        {
            var pedidos = _servico.Envie(new UsuariosRemovidosDeCursoPresencial { IdCursoPresencial = 615, IdsDosUsuarios = new[] { 15, 16 } });

            AssertStatus(pedidos, 615L, null, 15L, 16L);
            AssertCalendario(pedidos, "and Identificador1 in (615)", "and IdUsuario in (15, 16)");
        }
    }
}
