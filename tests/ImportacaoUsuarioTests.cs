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
            _servico.Execute("DELETE FROM Idioma; INSERT INTO Idioma (Id, Sigla) VALUES (1, 'pt-BR')");
            _servico.Execute("DELETE FROM PaisTraducao; INSERT INTO PaisTraducao (IdIdioma, Nome) VALUES (1, 'Brasil')");
            _servico.Execute("DELETE FROM DominiosValidos; INSERT INTO DominiosValidos (dominio) VALUES ('@acme.com')");
        }

        [Fact]
        public void ImportacaoUsuarioCriada_carrega_linhas_validas_e_registra_as_rejeitadas()
        {
            Importacao(101, "Completa", true, "completa.xlsx",
                Linha("ana", "1234567890", "ana@acme.com", "10"),
                Linha("bia", "11144477735", "bia@acme.com", "11"),
                Linha("caio", "11144477700", "caio@acme.com", "12"));

            var pedidos = _servico.Envie(new ImportacaoUsuarioCriada { Id = 101, NomeArquivoDados = "completa.xlsx" });

            var inserts = pedidos.Where(p => p.Sql.Contains("INSERT INTO ImportacaoUsuarioDados")).ToList();
            Assert.Equal(2, inserts.Count);
            Assert.All(inserts, p => Assert.Equal("ran", p.Resultado));
            Assert.Contains(pedidos, p => p.Tipo == "commit" && p.Transacao == inserts[0].Transacao);
            var dados = _servico.Consulte<dynamic>("SELECT NumeroLinha, Login, TipoDocumento, Documento, Status, DataNascimento FROM ImportacaoUsuarioDados WHERE IdImportacao = 101 ORDER BY NumeroLinha").ToList();
            Assert.Equal(new[] { "3 ana Cpf 01234567890 Ativo", "4 bia Cpf 11144477735 Ativo" },
                dados.Select(d => $"{d.NumeroLinha} {d.Login} {d.TipoDocumento} {d.Documento} {d.Status}"));
            Assert.Equal(new System.DateTime(1990, 5, 10), dados[0].DataNascimento);
            Assert.Equal(new[] { "Acme Empresa Novo", "Analista [Acme] Cargo Novo", "Sede [Acme] Unidade Novo", "TI [Acme] Departamento Novo" },
                _servico.Consulte<string>("SELECT De + ' ' + Tipo + ' ' + Situacao FROM ImportacaoUsuarioVocabulario ORDER BY De"));

            var importacao = _servico.Consulte<dynamic>("SELECT Situacao, NomeArquivoLog FROM ImportacaoUsuario WHERE Id = 101").Single();
            Assert.Equal("Erro", importacao.Situacao);
            Assert.Equal(new[] { "5: O campo Documento não contém um CPF válido" }, Rejeitadas((string)importacao.NomeArquivoLog));

            Importacao(102, "Simples", true, "simples.xlsx", Linha("duda", "52998224725", "duda@acme.com", "13"));

            _servico.Envie(new ImportacaoUsuarioCriada { Id = 102, NomeArquivoDados = "simples.xlsx" });

            Assert.Equal(new[] { "duda" }, _servico.Consulte<string>("SELECT Login FROM ImportacaoUsuarioDados WHERE IdImportacao = 102"));
            Assert.Empty(_servico.Consulte<string>("SELECT De FROM ImportacaoUsuarioVocabulario"));
            Assert.Equal("AguardandoRegrasSenha", _servico.Consulte<string>("SELECT Situacao FROM ImportacaoUsuario WHERE Id = 102").Single());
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
                planilha.Cells[1, 1].Value = "Usuários";
                for (var i = 0; i < linhas.Length; i++)
                {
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
                return Enumerable.Range(2, planilha.Dimension.End.Row - 1).Select(l => planilha.Cells[l, 1].Text + ": " + planilha.Cells[l, 2].Text).ToArray();
            }
        }
    }
}
