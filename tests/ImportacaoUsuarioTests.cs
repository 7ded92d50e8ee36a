/*
 * Drives the user-import job end to end. Each test seeds an ImportacaoUsuario row and writes its
 * spreadsheet with Importacao and Linha, then sends ImportacaoUsuarioCriada through the shared
 * Servico. It then checks the loaded ImportacaoUsuarioDados rows, the import's Situacao and,
 * through Rejeitadas, the rejected-rows spreadsheet left in the logs folder. Rows are numbered as
 * sheet rows, so the first data row is 3. Tests in the "Servico" collection share one fixture, so
 * each test uses its own import ids.
 */
using System.IO;
using System.Linq;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using OfficeOpenXml;
using Xunit;

namespace br.ixvanor.produto.mensagens.consumidor.Tests
{
    [Collection("Servico")]
    public class ImportacaoUsuarioTests
    {
        private readonly Servico _servico;

        public ImportacaoUsuarioTests(Servico servico)
        {
            _servico = servico;
            _servico.Execute("INSERT INTO Idioma (Id, Sigla) SELECT 1, 'pt-BR' WHERE NOT EXISTS (SELECT 1 FROM Idioma WHERE Sigla = 'pt-BR')");
            _servico.Execute("INSERT INTO PaisTraducao (IdIdioma, Nome) SELECT 1, 'Brasil' WHERE NOT EXISTS (SELECT 1 FROM PaisTraducao WHERE Nome = 'Brasil' AND IdIdioma = 1)");
            _servico.Execute("INSERT INTO DominiosValidos (dominio) SELECT '@acme.com' WHERE NOT EXISTS (SELECT 1 FROM DominiosValidos WHERE dominio = '@acme.com')");
        }

        [Fact]
        public void ImportacaoUsuarioCriada_carrega_linhas_validas_e_registra_as_rejeitadas()
        {
            // Sheet rows 3 to 5: ana's 10-digit CPF is expected back zero-padded as 01234567890,
            // bia's is valid and caio's fails the CPF check, so two rows load and one is rejected.
            Importacao(101, "Completa", true, "completa.xlsx",
                Linha("ana", "1234567890", "ana@acme.com", "10"),
                Linha("bia", "11144477735", "bia@acme.com", "11"),
                Linha("caio", "11144477700", "caio@acme.com", "12"));
            // Files of an earlier run already sit where this run writes its rejected rows.
            var inicio = System.DateTime.Now;
            // One placeholder text file per second for the next 30 seconds, so the run's own
            // timestamp falls on a name that is already taken. Rejeitadas can only open
            // NomeArquivoLog if it names a real spreadsheet with the "Linha" header, not one of
            // these text files.
            foreach (var segundo in Enumerable.Range(0, 30))
            {
                File.WriteAllText(Path.Combine(_servico.Pasta, "DiretorioLogsImportacaoUsuario",
                    "log_inconsistencias_de_dados_101_" + inicio.AddSeconds(segundo).ToString("ddMMyyyy_HHmmss") + ".xlsx"), "log anterior");
            }

            var pedidos = _servico.Envie(new ImportacaoUsuarioCriada { Id = 101, NomeArquivoDados = "completa.xlsx" });

            // Two data inserts means caio's rejected row never reached the table; the next check
            // ties them to a committed transaction.
            var inserts = pedidos.Where(p => p.Sql.Contains("INSERT INTO ImportacaoUsuarioDados")).ToList();
            Assert.Equal(2, inserts.Count);
            Assert.All(inserts, p => Assert.Equal("ran", p.Resultado));
            Assert.Contains(pedidos, p => p.Tipo == "commit" && p.Transacao == inserts[0].Transacao);
            var dados = _servico.Consulte<dynamic>("SELECT NumeroLinha, Login, TipoDocumento, Documento, Status, DataNascimento FROM ImportacaoUsuarioDados WHERE IdImportacao = 101 ORDER BY NumeroLinha").ToList();
            // Documento keeps the zero padding, the type cell "1" reads back as Cpf and "ativo" as
            // Ativo; DataNascimento shows that "10/5/1990" is read day first.
            Assert.Equal(new[] { "3 ana Cpf 01234567890 Ativo", "4 bia Cpf 11144477735 Ativo" },
                dados.Select(d => $"{d.NumeroLinha} {d.Login} {d.TipoDocumento} {d.Documento} {d.Status}"));
            Assert.Equal(new System.DateTime(1990, 5, 10), dados[0].DataNascimento);
            // Every term is stored as Novo; cargo, unit and department terms carry the company in
            // brackets, as "Analista [Acme]".
            Assert.Equal(new[] { "Acme Empresa Novo", "Analista [Acme] Cargo Novo", "Sede [Acme] Unidade Novo", "TI [Acme] Departamento Novo" },
                _servico.Consulte<string>("SELECT De + ' ' + Tipo + ' ' + Situacao FROM ImportacaoUsuarioVocabulario ORDER BY De"));

            var importacao = _servico.Consulte<dynamic>("SELECT Situacao, NomeArquivoLog FROM ImportacaoUsuario WHERE Id = 101").Single();
            // One rejected row leaves the import in Erro even though the valid rows were loaded.
            Assert.Equal("Erro", importacao.Situacao);
            Assert.Equal(new[] { "5: O campo Documento não contém um CPF válido" }, Rejeitadas((string)importacao.NomeArquivoLog));

            Importacao(102, "Simples", true, "simples.xlsx", Linha("duda", "52998224725", "duda@acme.com", "13"));

            _servico.Envie(new ImportacaoUsuarioCriada { Id = 102, NomeArquivoDados = "simples.xlsx" });

            Assert.Equal(new[] { "duda" }, _servico.Consulte<string>("SELECT Login FROM ImportacaoUsuarioDados WHERE IdImportacao = 102"));
            // The query has no import filter: after the Simples run the whole vocabulary table,
            // including import 101's four terms, is expected to be empty.
            Assert.Empty(_servico.Consulte<string>("SELECT De FROM ImportacaoUsuarioVocabulario"));
            // A Simples import with nothing rejected goes to AguardandoRegrasSenha; import 202
            // shows a Completa import going to AguardandoMapeamento.
            Assert.Equal("AguardandoRegrasSenha", _servico.Consulte<string>("SELECT Situacao FROM ImportacaoUsuario WHERE Id = 102").Single());
        }

        [Fact]
        public void Validacao_campos_obrigatorios_cpf_e_email()
        {
            // With PermiteCamposNulos false, rows 4 to 7 each break one rule: empty login and
            // email, an invalid CPF, an email with no dot after the @, and a domain missing from
            // DominiosValidos.
            Importacao(201, "Completa", false, "obrigatorios.xlsx",
                Linha("eva", "93541134780", "eva@acme.com", "20"),
                Linha("", "12345678909", "", "21"),
                Linha("gil", "12345678900", "gil@acme.com", "22"),
                Linha("hugo", "98765432100", "hugo@acme", "23"),
                Linha("ivo", "24681357928", "ivo@outra.com", "24"));

            _servico.Envie(new ImportacaoUsuarioCriada { Id = 201, NomeArquivoDados = "obrigatorios.xlsx" });

            Assert.Equal(new[] { "eva" }, _servico.Consulte<string>("SELECT Login FROM ImportacaoUsuarioDados WHERE IdImportacao = 201"));
            // The errors of one row are joined with ';' in a single cell; row 4's CPF 12345678909
            // passes, so only its two missing fields are reported.
            Assert.Equal(new[]
            {
                "4: O campo Login é obrigatório;O campo Email é obrigatório",
                "5: O campo Documento não contém um CPF válido",
                "6: O campo Email não contém um e-mail válido",
                "7: O domínio do campo Email não é permitido"
            }, Rejeitadas(_servico.Consulte<string>("SELECT NomeArquivoLog FROM ImportacaoUsuario WHERE Id = 201").Single()));

            Importacao(202, "Completa", true, "nulos.xlsx", Linha("", "12345678909", "", "21"));

            _servico.Envie(new ImportacaoUsuarioCriada { Id = 202, NomeArquivoDados = "nulos.xlsx" });

            // With PermiteCamposNulos true the same row loads, and its empty email cell is stored
            // as NULL.
            Assert.Equal(new long[] { 3 }, _servico.Consulte<long>("SELECT NumeroLinha FROM ImportacaoUsuarioDados WHERE IdImportacao = 202 AND Email IS NULL"));
            Assert.Equal("AguardandoMapeamento", _servico.Consulte<string>("SELECT Situacao FROM ImportacaoUsuario WHERE Id = 202").Single());
        }

        [Fact]
        public void Validacao_repetidos_na_planilha_e_dados_de_outro_usuario()
        {
            // Company 31 is named Acme, the name Linha puts in the Empresa cell, so row 6's
            // matricula clash counts as being in the same company.
            _servico.Execute("INSERT INTO Posicao (Id, IdEmpresa) VALUES (301, 31); INSERT INTO EmpresaTraducao (IdEmpresa, IdIdioma, Nome) VALUES (31, 1, 'Acme')");
            _servico.Execute("INSERT INTO Usuario (Login, Matricula, Email, Documento, DocumentoTipo, IdPosicao) VALUES ('outro', '30', 'outro@acme.com', '86420975310', 'Cpf', 301), ('lia', '31', 'lia@acme.com', '00345678958', 'Cpf', 301)");
            // Row 3 is lia's own data, with two leading zeros missing from her CPF; after padding
            // it matches her document and is accepted. Rows 4 to 6 each reuse one field of outro,
            // and rows 7 and 8 repeat both login and document.
            Importacao(301, "Completa", true, "outros.xlsx",
                Linha("lia", "345678958", "lia@acme.com", "31"),
                Linha("outro", "13579246828", "jon@acme.com", "40"),
                Linha("mel", "24681357928", "outro@acme.com", "41"),
                Linha("nei", "98765432100", "nei@acme.com", "30"),
                Linha("rui", "12345678909", "rui@acme.com", "42"),
                Linha("rui", "12345678909", "rui2@acme.com", "43"));

            _servico.Envie(new ImportacaoUsuarioCriada { Id = 301, NomeArquivoDados = "outros.xlsx" });

            Assert.Equal(new[] { "lia" }, _servico.Consulte<string>("SELECT Login FROM ImportacaoUsuarioDados WHERE IdImportacao = 301"));
            // Both repeated rows are rejected, not just the second, and a clash with an existing
            // user names that user by document.
            Assert.Equal(new[]
            {
                "4: O campo Login já pertence ao usuário de documento 86420975310",
                "5: O campo Email já pertence ao usuário de documento 86420975310",
                "6: O campo Matricula já pertence ao usuário de documento 86420975310 na mesma empresa",
                "7: O campo Login está repetido na planilha;O campo Documento está repetido na planilha",
                "8: O campo Login está repetido na planilha;O campo Documento está repetido na planilha"
            }, Rejeitadas(_servico.Consulte<string>("SELECT NomeArquivoLog FROM ImportacaoUsuario WHERE Id = 301").Single()));

            // A row whose document type cell is empty, and a leader found in the sheet.
            var semTipo = Linha("val", "30200000250", "val@acme.com", "52");
            // Index 4 is the document type cell (column E).
            semTipo[4] = null;
            var liderado = Linha("xuxa", "30200000330", "xuxa@acme.com", "53");
            // Indexes 22 and 23 (columns W and X) are empty in Linha; here they hold a type "1"
            // and the document that tia and ugo share.
            liderado[22] = "1";
            liderado[23] = "30200000179";
            Importacao(302, "Completa", true, "sem-tipo.xlsx",
                Linha("tia", "30200000179", "tia@acme.com", "50"),
                Linha("ugo", "30200000179", "ugo@acme.com", "51"),
                semTipo,
                liderado);

            _servico.Envie(new ImportacaoUsuarioCriada { Id = 302, NomeArquivoDados = "sem-tipo.xlsx" });

            // val loads with no document type, and xuxa loads although its leader cells hold the
            // document of the rejected rows.
            Assert.Equal(new[] { "val", "xuxa" }, _servico.Consulte<string>("SELECT Login FROM ImportacaoUsuarioDados WHERE IdImportacao = 302 ORDER BY NumeroLinha"));
            // Only tia and ugo are reported, so the document in xuxa's leader cell does not count
            // as a repeat.
            Assert.Equal(new[]
            {
                "3: O campo Documento está repetido na planilha",
                "4: O campo Documento está repetido na planilha"
            }, Rejeitadas(_servico.Consulte<string>("SELECT NomeArquivoLog FROM ImportacaoUsuario WHERE Id = 302").Single()));
        }

        /// <summary>
        /// Seeds the import row and writes its spreadsheet into the upload folder, the rows from
        /// row 3 as the job reads them.
        /// </summary>
        private void Importacao(int id, string tipo, bool permiteCamposNulos, string arquivo, params object[][] linhas)
        {
            _servico.Execute("INSERT INTO ImportacaoUsuario (Id, Tipo, NomeArquivoDados, Situacao, PermiteCamposNulos) VALUES (@id, @tipo, @arquivo, 'Pendente', @permiteCamposNulos)",
                new { id, tipo, arquivo, permiteCamposNulos });
            using (var pacote = new ExcelPackage())
            {
                var planilha = pacote.Workbook.Worksheets.Add("Usuarios");
                // Row 1 holds a title and row 2 stays empty, so data starts at row 3 and
                // NumeroLinha equals the sheet row.
                planilha.Cells[1, 1].Value = "Usuários";
                for (var i = 0; i < linhas.Length; i++)
                {
                    // LoadFromArrays takes a list of rows, so each row is wrapped in a one-element
                    // array and written from column A of sheet row i + 3.
                    planilha.Cells[i + 3, 1].LoadFromArrays(new[] { linhas[i] });
                }
                pacote.SaveAs(new FileInfo(Path.Combine(_servico.Pasta, "DiretorioUploadPlanilhaImportacaoUsuario", arquivo)));
            }
        }

        /// <summary>
        /// A row in the spreadsheet's 33 columns (A to AG), with a CPF document.
        /// </summary>
        private static object[] Linha(string login, string cpf, string email, string matricula)
        {
            // Column C is the birth date (day first), E the document type code, F the CPF, K the
            // status, L the matricula and M the company name; tests overwrite index 4 and the
            // empty leader cells at 22 and 23.
            return new object[]
            {
                "Nome " + login, login, "10/5/1990", "M", "1", cpf, email, "Brasil", "pt-BR", "Aluno", "ativo",
                matricula, "Acme", "E1", "Analista", "C1", "Pleno", "N1", "TI", "D1",
                "Sede", "U1", "", "", "1/2/2020", "", "", "", "",
                "", "", "", ""
            };
        }

        /// <summary>
        /// The rows of the rejected-rows spreadsheet, as "row: errors".
        /// </summary>
        private string[] Rejeitadas(string arquivo)
        {
            using (var pacote = new ExcelPackage(new FileInfo(Path.Combine(_servico.Pasta, "DiretorioLogsImportacaoUsuario", arquivo))))
            {
                var planilha = pacote.Workbook.Worksheets[1];
                Assert.Equal("Linha", planilha.Cells[1, 1].Text);
                // Row 1 is the header, so rows 2 to End.Row are read: with End.Row 5 that is
                // Range(2, 4), rows 2 to 5.
                return Enumerable.Range(2, planilha.Dimension.End.Row - 1).Select(l => planilha.Cells[l, 1].Text + ": " + planilha.Cells[l, 2].Text).ToArray();
            }
        }
    }
}
