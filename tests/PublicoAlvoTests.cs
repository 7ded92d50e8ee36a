/*
 * Exercises the target-audience rule consumers against the shared Servico. Tests seed rule, user,
 * position and company rows with ids unique to each test, send one rule message, and check both
 * the returned calls and the tables afterwards. Rule spreadsheets are written by Planilha into the
 * rule upload folder. The removal tests contrast Correcao, which deletes a membership, with
 * Atualizacao, which closes it by setting DataFinal. The confirmation tests check who joins a
 * public, and the vocabulary test checks the companies, positions and levels created from imported
 * terms.
 */
using System;
using System.IO;
using System.Linq;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using OfficeOpenXml;
using Xunit;

namespace br.ixvanor.produto.mensagens.consumidor.Tests
{
    [Collection("Servico")]
    public class PublicoAlvoTests
    {
        private readonly Servico _servico;

        public PublicoAlvoTests(Servico servico)
        {
            _servico = servico;
        }

        [Fact]
        public void RegraPublicoCriada_guarda_excecoes_e_configuracoes_e_registra_as_linhas_rejeitadas()
        {
            _servico.Execute("INSERT INTO Usuario (IdPessoa, Matricula) VALUES (9101, 'M9101')");
            _servico.Execute("INSERT INTO Empresa (Id) VALUES (9101); INSERT INTO EmpresaTraducao (IdEmpresa, Nome) VALUES (9101, 'Empresa 9101')");
            _servico.Execute("INSERT INTO Departamento (Id, IdEmpresa) VALUES (9101, 9101); INSERT INTO DepartamentoTraducao (IdDepartamento, Nome) VALUES (9101, 'Departamento 9101')");
            _servico.Execute("INSERT INTO RegraPublicoAlvo (Id, Situacao, ArquivoExcecoes, ArquivoConfiguracao) VALUES (9101, 'Pendente', 'excecoes-9101.xlsx', 'configuracao-9101.xlsx')");
            // Only matricula M9101 exists, so the M9199 row, sheet row 3 after the header, is the
            // one expected in the log.
            Planilha("excecoes-9101.xlsx", new[] { "Origem", "Tipo", "Valor" }, new[] { "matricula", "2", "M9101" }, new[] { "matricula", "2", "M9199" });
            // The configuration row fills only the company and department columns, names that the
            // seeded translations resolve to id 9101.
            Planilha("configuracao-9101.xlsx", new[] { "Empresa", "Departamento", "Cargo", "Nivel", "Unidade" }, new[] { "Empresa 9101", "Departamento 9101" });

            var pedidos = _servico.Envie(new RegraPublicoAlvoCriada { Id = 9101 });

            Assert.All(pedidos, p => Assert.Equal("ran", p.Resultado));
            Assert.Equal(new[] { 9101 }, _servico.Consulte<int>("SELECT IdUsuario FROM RegraPublicoAlvoUsuarioExcecao WHERE IdRegra = 9101"));
            Assert.Equal(new[] { 9101 }, _servico.Consulte<int>("SELECT IdEmpresa FROM RegraPublicoAlvoEmpresa WHERE IdRegra = 9101"));
            Assert.Equal(new[] { 9101 }, _servico.Consulte<int>("SELECT IdDepartamento FROM RegraPublicoAlvoDepartamento WHERE IdRegra = 9101"));
            var regra = _servico.Consulte<dynamic>("SELECT Situacao, ArquivoLogExcecoes, ArquivoLogConfiguracao FROM RegraPublicoAlvo WHERE Id = 9101").Single();
            // Once both spreadsheets are processed, the rule waits as NaoConfirmada.
            Assert.Equal("NaoConfirmada", (string)regra.Situacao);
            // No configuration row was rejected, so no configuration log name is stored.
            Assert.Null(regra.ArquivoLogConfiguracao);
            Assert.StartsWith("log_inconsistencias_excecoes_publicoalvo_", (string)regra.ArquivoLogExcecoes);
            using (var pacote = new ExcelPackage(new FileInfo(Path.Combine(_servico.Pasta, "DiretorioLogsRegrasPublico", (string)regra.ArquivoLogExcecoes))))
            {
                var planilha = pacote.Workbook.Worksheets[1];
                Assert.Equal(new[] { "Linha", "Erros" }, new[] { planilha.Cells[1, 1].Text, planilha.Cells[1, 2].Text });
                // Log rows count the header as sheet row 1, so the second exception row is 3;
                // End.Row 2 means it is the only rejected row.
                Assert.Equal(new[] { "3", "Usuário não encontrado" }, new[] { planilha.Cells[2, 1].Text, planilha.Cells[2, 2].Text });
                Assert.Equal(2, planilha.Dimension.End.Row);
            }
        }

        [Fact]
        public void RegraPublicoItemExcluido_exclui_ou_encerra_os_membros_e_remove_os_itens_da_regra()
        {
            _servico.Execute("INSERT INTO RegraPublicoAlvoPublicos (IdRegra, IdPublicoAlvo) VALUES (9201, 9201)");
            _servico.Execute("INSERT INTO RegraPublicoAlvoCargo (IdRegra, IdCargo) VALUES (9201, 9201), (9201, 9202); INSERT INTO RegraPublicoAlvoUnidade (IdRegra, IdEmpresaUnidade) VALUES (9201, 9201)");
            _servico.Execute("INSERT INTO Posicao (Id, IdCargo) VALUES (9201, 9201), (9202, 9202)");
            // User 9201 matches by cargo 9201, 9202 by cargo 9202 and 9203 only by unit 9201; all
            // three are members of public 9201.
            _servico.Execute("INSERT INTO Usuario (IdPessoa, IdPosicao, IdEmpresaUnidade) VALUES (9201, 9201, NULL), (9202, 9202, NULL), (9203, NULL, 9201)");
            _servico.Execute("INSERT INTO UsuarioPublicoAlvo (IdUsuario, IdPublicoAlvo) VALUES (9201, 9201), (9202, 9201), (9203, 9201)");

            // Correcao removes the single cargo item 9201; Atualizacao removes every unit item, so
            // it carries no IdItem.
            var item = _servico.Envie(new RegraPublicoItemRemovido { RegraExclusao = "Correcao", Tipo = "Cargo", IdPublico = 9201, IdItem = 9201, IdRegra = 9201 });
            var itens = _servico.Envie(new RegraPublicoItensRemovidos { RegraExclusao = "Atualizacao", Tipo = "Unidade", IdPublico = 9201, IdRegra = 9201 });

            Assert.All(item.Concat(itens), p => Assert.Equal("ran", p.Resultado));
            // Rpc calls carry the item id when one item goes and null when every item of the type
            // goes.
            Assert.All(item.Where(p => p.Tipo == "rpc"), p => Assert.Equal(9201L, p["ItemId"]));
            Assert.All(itens.Where(p => p.Tipo == "rpc"), p => Assert.Null(p["ItemId"]));
            // The membership step and the rule-row delete of each message commit together.
            Assert.All(new[] { item, itens }, pedidos =>
            {
                // Assert.Single over the distinct transactions fails if the rpc calls of one
                // message used more than one transaction.
                var transacao = Assert.Single(pedidos.Where(p => p.Tipo == "rpc").Select(p => p.Transacao).Distinct());
                Assert.Contains(pedidos, p => p.Tipo == "commit" && p.Transacao == transacao);
            });
            // Correcao deleted 9201's membership, Atualizacao set DataFinal on 9203's, and 9202,
            // still matched by the remaining cargo, stays open.
            Assert.Equal(new[] { "9202 aberto", "9203 encerrado" }, _servico.Consulte<string>(
                "SELECT IdUsuario || CASE WHEN DataFinal IS NULL THEN ' aberto' ELSE ' encerrado' END FROM UsuarioPublicoAlvo WHERE IdPublicoAlvo = 9201 ORDER BY IdUsuario"));
            // Only the removed cargo item leaves the rule.
            Assert.Equal(new[] { 9202 }, _servico.Consulte<int>("SELECT IdCargo FROM RegraPublicoAlvoCargo WHERE IdRegra = 9201"));
            Assert.Empty(_servico.Consulte<int>("SELECT IdEmpresaUnidade FROM RegraPublicoAlvoUnidade WHERE IdRegra = 9201"));
        }

        [Fact]
        public void Exclusoes_com_regra_de_exclusao_desconhecida_vao_para_a_fila_de_erro()
        {
            // Remocao is neither Correcao nor Atualizacao; for each of the three removal messages
            // Envie must throw with a message ending in "ended in the error queue".
            foreach (var mensagem in new object[]
            {
                new RegraPublicoItemRemovido { RegraExclusao = "Remocao", Tipo = "Cargo", IdPublico = 9211, IdItem = 9211, IdRegra = 9211 },
                new RegraPublicoItensRemovidos { RegraExclusao = "Remocao", Tipo = "Cargo", IdPublico = 9211, IdRegra = 9211 },
                new RegraPublicoPerfilRemovido { RegraExclusao = "Remocao", Perfil = "Perfil9211", IdPublico = 9211 }
            })
            {
                Assert.EndsWith("ended in the error queue", Assert.ThrowsAny<Exception>(() => _servico.Envie(mensagem)).Message);
            }
        }

        [Fact]
        public void RegraPublicoPerfilExcluido_exclui_ou_encerra_os_membros_do_perfil_e_o_tira_das_regras()
        {
            _servico.Execute("INSERT INTO RegraPublicoAlvo (Id, Perfil) VALUES (9301, 'Perfil9301'), (9302, 'Perfil9302')");
            _servico.Execute("INSERT INTO RegraPublicoAlvoPublicos (IdRegra, IdPublicoAlvo) VALUES (9301, 9301), (9302, 9302)");
            // Each user carries the profile of one rule and is a member of that rule's public.
            _servico.Execute("INSERT INTO Usuario (IdPessoa, Perfil) VALUES (9301, 'Perfil9301'), (9302, 'Perfil9302')");
            _servico.Execute("INSERT INTO UsuarioPublicoAlvo (IdUsuario, IdPublicoAlvo) VALUES (9301, 9301), (9302, 9302)");

            var correcao = _servico.Envie(new RegraPublicoPerfilRemovido { RegraExclusao = "Correcao", Perfil = "Perfil9301", IdPublico = 9301 });
            var atualizacao = _servico.Envie(new RegraPublicoPerfilRemovido { RegraExclusao = "Atualizacao", Perfil = "Perfil9302", IdPublico = 9302 });

            Assert.All(correcao.Concat(atualizacao), p => Assert.Equal("ran", p.Resultado));
            // The first call of the Correcao message carries the public id, and the first call of
            // the Atualizacao message carries the profile.
            Assert.Equal(9301L, correcao[0]["IdPublico"]);
            Assert.Equal("Perfil9302", atualizacao[0]["Perfil"]);
            // User 9301's membership is gone and 9302's is closed.
            Assert.Equal(new[] { "9302 encerrado" }, _servico.Consulte<string>(
                "SELECT IdUsuario || CASE WHEN DataFinal IS NULL THEN ' aberto' ELSE ' encerrado' END FROM UsuarioPublicoAlvo WHERE IdUsuario IN (9301, 9302)"));
            // Neither rule is left with a profile set.
            Assert.Empty(_servico.Consulte<int>("SELECT Id FROM RegraPublicoAlvo WHERE Id IN (9301, 9302) AND Perfil IS NOT NULL"));
        }

        [Fact]
        public void RegraPublicoAlvoConfirmada_insere_os_usuarios_da_regra_no_publico_e_inscreve_nas_trilhas()
        {
            _servico.Execute("INSERT INTO RegraPublicoAlvo (Id, Situacao) VALUES (9401, 'Confirmada')");
            _servico.Execute("INSERT INTO RegraPublicoAlvoPublicos (IdRegra, IdPublicoAlvo) VALUES (9401, 9401)");
            // The rule selects company 9401 and lists user 9403 as an exception.
            _servico.Execute("INSERT INTO RegraPublicoAlvoEmpresa (IdRegra, IdEmpresa) VALUES (9401, 9401); INSERT INTO RegraPublicoAlvoUsuarioExcecao (IdRegra, IdUsuario) VALUES (9401, 9403)");
            _servico.Execute("INSERT INTO Empresa (Id) VALUES (9401), (9402); INSERT INTO Departamento (Id) VALUES (9401); INSERT INTO Cargo (Id) VALUES (9401)");
            _servico.Execute("INSERT INTO Posicao (Id, IdEmpresa, IdDepartamento, IdCargo) VALUES (9401, 9401, 9401, 9401), (9402, 9402, 9401, 9401)");
            // 9401 works in company 9401, 9402 in company 9402, and 9403 has no position.
            _servico.Execute("INSERT INTO Usuario (IdPessoa, IdPosicao) VALUES (9401, 9401), (9402, 9402), (9403, NULL)");

            var pedidos = _servico.Envie(new RegraPublicoAlvoConfirmada { Id = 9401 });

            // The first call inserts the rule's members; the trail enrolment and individual-trail
            // cloning procedures follow in that order and report "recorded".
            Assert.Equal("ran", pedidos[0].Resultado);
            Assert.Equal(9401L, pedidos[0]["IdRegra"]);
            Assert.Equal(new[] { "EXEC PROC_InscreverUsuariosTrilha NULL, NULL, @InscritoEm", "EXEC PROC_ClonarTrilhaIndividual" }, pedidos.Skip(1).Select(p => p.Sql));
            Assert.All(pedidos.Skip(1), p => Assert.Equal("recorded", p.Resultado));
            // 9401 joins by company and 9403 through the exception list despite having no
            // position; 9402, in the other company, does not join.
            Assert.Equal(new[] { 9401, 9403 }, _servico.Consulte<int>("SELECT IdUsuario FROM UsuarioPublicoAlvo WHERE IdPublicoAlvo = 9401 AND DataInicial IS NOT NULL ORDER BY IdUsuario"));
        }

        [Fact]
        public void RegraPublicoAlvoConfirmada_so_de_perfil_insere_quem_ainda_nao_e_membro_e_so_da_regra_confirmada()
        {
            // Rule 9411 is confirmed and targets Perfil9411; rule 9412 is not confirmed.
            _servico.Execute("INSERT INTO RegraPublicoAlvo (Id, Perfil, Situacao) VALUES (9411, 'Perfil9411', 'Confirmada'), (9412, 'Perfil9412', 'NaoConfirmada')");
            _servico.Execute("INSERT INTO RegraPublicoAlvoPublicos (IdRegra, IdPublicoAlvo) VALUES (9411, 9411), (9412, 9412)");
            _servico.Execute("INSERT INTO Usuario (IdPessoa, Perfil) VALUES (9411, 'Perfil9411'), (9412, 'Perfil9411'), (9413, 'Perfil9412')");
            // User 9411 is already a member of public 9411 before either message.
            _servico.Execute("INSERT INTO UsuarioPublicoAlvo (IdUsuario, IdPublicoAlvo, DataInicial) VALUES (9411, 9411, '2024-01-01')");

            _servico.Envie(new RegraPublicoAlvoConfirmada { Id = 9411 });
            _servico.Envie(new RegraPublicoAlvoConfirmada { Id = 9412 });

            // Each row reads public then user: 9412 joins 9411, 9411 keeps one row instead of two,
            // and 9413 stays out of 9412 because that rule is not confirmed.
            Assert.Equal(new[] { "9411 9411", "9411 9412" }, _servico.Consulte<string>(
                "SELECT IdPublicoAlvo || ' ' || IdUsuario FROM UsuarioPublicoAlvo WHERE IdPublicoAlvo IN (9411, 9412) ORDER BY IdUsuario"));
        }

        [Fact]
        public void TermoVocabularioCriado_cria_a_empresa_e_o_cargo_que_ainda_nao_existem()
        {
            // Guarded like the import tests' seed, since the language row may already exist on the
            // shared fixture.
            _servico.Execute("INSERT INTO Idioma (Id, Sigla) SELECT 1, 'pt-BR' WHERE NOT EXISTS (SELECT 1 FROM Idioma WHERE Sigla = 'pt-BR')");
            _servico.Execute("INSERT INTO ImportacaoUsuarioDados (IdImportacao, Empresa) VALUES (9501, 'Empresa 9501')");
            _servico.Execute("INSERT INTO ImportacaoUsuarioVocabulario (De, Para, Tipo, CodigoCliente) VALUES ('Empresa 9501', 'Empresa 9501', 'empresa', '9501')");
            // The cargo term names its company in brackets, matching the Empresa term that is sent
            // first.
            var cargo = new TermoVocabularioCriadoEvento { Tipo = "Cargo", IdImportacao = 9501, De = "Analista [Empresa 9501]", Para = "Analista 9501", Codigo = "95010", EhNovo = true };

            _servico.Envie(new TermoVocabularioCriadoEvento { Tipo = "Empresa", IdImportacao = 9501, De = "Empresa 9501", Para = "Empresa 9501", Codigo = "9501", EhNovo = true });
            _servico.Envie(cargo);
            // The same event object is changed and sent again as a term that already exists.
            cargo.EhNovo = false;
            var repetido = _servico.Envie(cargo);
            _servico.Envie(new TermoVocabularioCriadoEvento { Tipo = "CargoNivel", IdImportacao = 9501, De = "Senior [Empresa 9501]", Para = "Senior 9501", Codigo = "95011", EhNovo = true });

            Assert.Equal(new[] { "Empresa 9501" }, _servico.Consulte<string>("SELECT t.Nome FROM Empresa e JOIN EmpresaTraducao t ON e.Id = t.IdEmpresa WHERE e.IdentificadorCliente = '9501'"));
            Assert.Equal(new[] { "Analista 9501 Empresa 9501" }, _servico.Consulte<string>(
                "SELECT ct.Nome || ' ' || et.Nome FROM Cargo c JOIN CargoTraducao ct ON c.Id = ct.IdCargo JOIN EmpresaTraducao et ON c.IdEmpresa = et.IdEmpresa WHERE c.IdentificadorCliente = '95010'"));
            // Resent with EhNovo false, the cargo gives three calls and none of them is an insert.
            Assert.Equal(3, repetido.Count);
            Assert.DoesNotContain(repetido, p => p.Sql.Contains("INSERT"));
            Assert.Equal(new[] { "Senior 9501" }, _servico.Consulte<string>(
                "SELECT t.Nome FROM EmpresaCargoNivel n JOIN EmpresaCargoNivelTraducao t ON n.Id = t.IdEmpresaCargoNivel WHERE n.IdentificadorCliente = '95011'"));
            // A level term creates an EmpresaCargoNivel row and no Cargo row with its code.
            Assert.Empty(_servico.Consulte<int>("SELECT Id FROM Cargo WHERE IdentificadorCliente = '95011'"));
        }

        /// <summary>
        /// Writes the rows from sheet row 1, header included, so log rows count the header as row
        /// 1, unlike Importacao, which starts data at row 3. A row shorter than the header leaves
        /// its remaining cells unset. Save writes to the path given when the package was built.
        /// </summary>
        private void Planilha(string nome, params string[][] linhas)
        {
            using (var pacote = new ExcelPackage(new FileInfo(Path.Combine(_servico.Pasta, "DiretorioUploadPlanilhaRegraPublico", nome))))
            {
                var planilha = pacote.Workbook.Worksheets.Add("Planilha1");
                for (var linha = 0; linha < linhas.Length; linha++)
                {
                    for (var coluna = 0; coluna < linhas[linha].Length; coluna++)
                    {
                        planilha.Cells[linha + 1, coluna + 1].Value = linhas[linha][coluna];
                    }
                }
                pacote.Save();
            }
        }
    }
}
