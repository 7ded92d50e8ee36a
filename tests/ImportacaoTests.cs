/*
 * Tests the import messages. The user-import test seeds configuration, a country, three import
 * headers with staged rows and two existing users, then sends ImportacaoUsuarioProcessar. It
 * checks three outputs: JSON requests from PedidosDaWebApi, rows read back with Consulte, and the
 * Excel log written under Servico.Pasta. PedidosDaWebApi grows across sends, so the count taken
 * before each send is skipped to isolate that send's calls. The course-import tests only check the
 * exec texts and that each was "recorded".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace br.ixvanor.produto.mensagens.consumidor.Tests
{
    [Collection("Servico")]
    public class ImportacaoTests
    {
        private readonly Servico _servico;

        public ImportacaoTests(Servico servico)
        {
            _servico = servico;
        }

        [Fact]
        public void ImportacaoUsuarioProcessar_integra_os_usuarios_na_web_api_e_finaliza_a_importacao()
        {
            // Enables the pdi and lms modules for this test. The last statement calls Modulos()
            // with no modules.
            _servico.Modulos("pdi", "lms");
            _servico.Execute("DELETE FROM Configuracao WHERE Chave = 'PossuiIntegracaoW3'");
            _servico.Execute("INSERT INTO Configuracao (Grupo, Chave, Valor, Descricao) VALUES ('Integracao', 'PossuiIntegracaoW3', 'true', '')");
            _servico.Execute("DELETE FROM ConfiguracoesProduto");
            // UrlBase points at UrlWebApi plus "portal", so the portal GET calls asserted below
            // are captured with paths starting "/portal/".
            _servico.Execute("INSERT INTO ConfiguracoesProduto (PermitirManterVisibilidadeEmConteudosEmAndamento, PermitirManterVisibilidadeNaImportacaoEIntegracao, UrlBase) VALUES (1, 1, @UrlBase)",
                new { UrlBase = _servico.UrlWebApi + "portal" });
            // The staged rows give Pais as "Brasil", the name inserted here in PaisTraducao.
            _servico.Execute("INSERT INTO Pais (Id, CodigoIso) VALUES (1101, 'BR'); INSERT INTO PaisTraducao (IdPais, Nome) VALUES (1101, 'Brasil')");
            _servico.Execute("INSERT INTO ImportacaoUsuario (Id, Tipo, Situacao, RegraSenha, DeveTrocarSenha) VALUES (@Id, 'completa', 'AguardandoRegrasSenha', 'NumeroDocumento', 1)",
                new[] { new { Id = 1101 }, new { Id = 1102 } });
            // Staged as the import's creation leaves them: the led user before its leader, and one without login.
            _servico.Execute(@"INSERT INTO ImportacaoUsuarioDados (IdImportacao, NomeCompleto, Login, Sexo, TipoDocumento, Documento, Pais, Idioma, Perfil, Status,
                Departamento, CodigoClienteDepartamento, TipoDocumentoLider, DocumentoLider, DataAdmissao)
                VALUES (@Id, @Nome, @Login, '1', 'Cpf', @Documento, 'Brasil', 'pt-BR', '3', 'Ativo', @Departamento, @Codigos, @TipoLider, @Lider, @Admissao)", new[]
            {
                new { Id = 1101, Nome = "Bruno", Login = "bruno", Documento = "11010000001", Departamento = "Diretoria;Vendas;Varejo", Codigos = "D1;D2;D3", TipoLider = "1", Lider = "11010000002", Admissao = (DateTime?)new DateTime(2020, 1, 2) },
                new { Id = 1101, Nome = "Carla", Login = (string)null, Documento = "11010000003", Departamento = "Diretoria", Codigos = "D1", TipoLider = (string)null, Lider = (string)null, Admissao = (DateTime?)null },
                new { Id = 1101, Nome = "Ana", Login = "ana", Documento = "11010000002", Departamento = "Diretoria;Vendas", Codigos = "D1;D2", TipoLider = (string)null, Lider = (string)null, Admissao = (DateTime?)null },
                new { Id = 1102, Nome = "Davi", Login = "davi", Documento = "11010000004", Departamento = "Diretoria", Codigos = "D1", TipoLider = (string)null, Lider = (string)null, Admissao = (DateTime?)null }
            });
            // Users with Bruno's and Ana's documents already exist as 1101 and 1102. Their Status
            // and Senha are checked after processing.
            _servico.Execute("INSERT INTO Usuario (IdPessoa, Documento, DocumentoTipo, Status) VALUES (@Id, @Documento, 'Cpf', 'Ativo')",
                new[] { new { Id = 1101, Documento = "11010000001" }, new { Id = 1102, Documento = "11010000002" } });
            // Web API calls made before this send are skipped when reading the captured list.
            var antes = _servico.PedidosDaWebApi().Count;

            var pedidos = _servico.Envie(new ImportacaoUsuarioProcessar { Id = 1101 });

            var web = _servico.PedidosDaWebApi().Skip(antes).ToList();
            var postados = Postados(web);
            // Carla and Ana, who have no leader, are posted before Bruno, whose DocumentoLider is
            // Ana's document.
            Assert.Equal(new[] { "Carla", "Ana", "Bruno" }, postados.Select(u => (string)u["Nome"]));
            Assert.Equal("11010000002", (string)postados[2]["Lider"]["Documento"]["Numero"]);
            // DescendantsAndSelf walks the nested Departamento objects from the outermost one. The
            // staged "Diretoria;Vendas;Varejo" therefore arrives with Varejo outermost and
            // Diretoria innermost.
            Assert.Equal("Varejo/Vendas/Diretoria", string.Join("/", ((JObject)postados[2]["Departamento"]).DescendantsAndSelf().OfType<JObject>().Select(d => (string)d["Nome"])));
            Assert.Equal(new[] { "/portal/Admin/Relatorios/RecriarArvoreDepartamentos", "/portal/Admin/Relatorios/RecriarArvorePublicosAlvo" },
                web.Where(p => (string)p["method"] == "GET").Select(p => (string)p["path"]));
            // RegraSenha NumeroDocumento with DeveTrocarSenha 1 must give each existing user the
            // SHA-256 of their document as Senha and the status TrocaDeSenha.
            Assert.Equal(new[] { "TrocaDeSenha " + Sha256("11010000001"), "TrocaDeSenha " + Sha256("11010000002") },
                _servico.Consulte<dynamic>("SELECT Status, Senha FROM Usuario WHERE IdPessoa IN (1101, 1102) ORDER BY IdPessoa").Select(u => (string)u.Status + " " + (string)u.Senha));

            var procedimentos = pedidos.Where(p => p.Sql.StartsWith("EXEC")).ToList();
            Assert.All(procedimentos, p => Assert.Equal("recorded", p.Resultado));
            // The exact order of all EXEC requests. It includes one
            // AtualizarUsuariosTrilhaOriginal per existing user id, written inline rather than as
            // a parameter.
            Assert.Equal(new[] { "EXEC PROC_InscreverUsuariosTrilhaCarreiraPublicoAlvo", "EXEC PROC_InscreverTrilhaCarreira",
                "EXEC PROC_AtualizarUsuariosTrilhaOriginal NULL, 1101, NULL", "EXEC PROC_AtualizarUsuariosTrilhaOriginal NULL, 1102, NULL",
                "EXEC PROC_UsuarioHierarquiaPDI", "EXEC PROC_DadosDaPosicao @IdUsuario, NULL", "EXEC PROC_UsuarioHierarquiaLMS",
                "EXEC PROC_SelecionarPublicoAlvoDosUsuarios NULL, @IdUsuario, NULL, NULL, @SeguirVisibilidade", "EXEC PROC_AtualizarConteudosUsuarioW3AcervoPDI @IdUsuario",
                "EXEC PROC_AtualizarSeguirVisibilidade @IdUsuario, NULL, @IdsUsuario", "EXEC PROC_T_DepartamentoTraducao", "EXEC PROC_T_CargoTraducao",
                "EXEC PROC_T_EmpresaCargoNivelTraducao", "EXEC PROC_T_EmpresaTraducao", "EXEC PROC_T_EmpresaUnidadeTraducao", "EXEC PROC_T_PaisTraducao" },
                procedimentos.Select(p => p.Sql));
            // SeguirVisibilidade is bound as a long 1.
            Assert.Equal(1L, procedimentos.Single(p => p.Sql.Contains("SelecionarPublicoAlvo"))["SeguirVisibilidade"]);

            var importacao = _servico.Consulte<Importacao>("SELECT Situacao, NomeArquivoLog FROM ImportacaoUsuario WHERE Id = 1101").Single();
            // Carla's missing login sends import 1101 to ErroNaIntegracao with a log spreadsheet,
            // even though she was still posted.
            Assert.Equal("ErroNaIntegracao", importacao.Situacao);
            using (var planilha = new ExcelPackage(new FileInfo(Path.Combine(_servico.Pasta, "DiretorioLogsImportacaoUsuario", importacao.NomeArquivoLog))))
            {
                var celulas = planilha.Workbook.Worksheets[1].Cells;
                // Row 2 holds Carla's document and the rejection message. Row 3 is empty, so she
                // is the only rejected row.
                Assert.Equal(new[] { "11010000003", "O login é obrigatório." }, new[] { celulas[2, 1].Text, celulas[2, 2].Text });
                Assert.Equal("", celulas[3, 1].Text);
            }

            // With no user rejected the import is finished without a spreadsheet.
            _servico.Envie(new ImportacaoUsuarioProcessar { Id = 1102 });
            var finalizada = _servico.Consulte<Importacao>("SELECT Situacao, NomeArquivoLog FROM ImportacaoUsuario WHERE Id = 1102").Single();
            Assert.Equal("Finalizado", finalizada.Situacao);
            Assert.Null(finalizada.NomeArquivoLog);

            // Users whose leaders lead each other are sent too.
            _servico.Execute("INSERT INTO ImportacaoUsuario (Id, Tipo, Situacao, RegraSenha, DeveTrocarSenha) VALUES (1103, 'completa', 'AguardandoRegrasSenha', 'NumeroDocumento', 1)");
            // Edu and Fabi each name the other as leader. Both are posted in staged order.
            _servico.Execute(@"INSERT INTO ImportacaoUsuarioDados (IdImportacao, NomeCompleto, Login, Sexo, TipoDocumento, Documento, Pais, Idioma, Perfil, Status,
                Departamento, CodigoClienteDepartamento, TipoDocumentoLider, DocumentoLider)
                VALUES (1103, @Nome, @Login, '1', 'Cpf', @Documento, 'Brasil', 'pt-BR', '3', 'Ativo', 'Diretoria', 'D1', '1', @Lider)", new[]
            {
                new { Nome = "Edu", Login = "edu", Documento = "11010000005", Lider = "11010000006" },
                new { Nome = "Fabi", Login = "fabi", Documento = "11010000006", Lider = "11010000005" }
            });
            antes = _servico.PedidosDaWebApi().Count;
            _servico.Envie(new ImportacaoUsuarioProcessar { Id = 1103 });
            Assert.Equal(new[] { "Edu", "Fabi" }, Postados(_servico.PedidosDaWebApi().Skip(antes)).Select(u => (string)u["Nome"]));
            _servico.Modulos();
        }

        /// <summary>
        /// The users posted to the Web API stand-in, in the order they were sent.
        /// </summary>
        private static List<JObject> Postados(IEnumerable<JObject> pedidos)
        {
            // Keeps only calls to the bulk-import endpoint and flattens each body's Dados array,
            // preserving call order and then array order.
            return pedidos.Where(p => ((string)p["path"]).EndsWith("/api/integrar/importacaoEmMassa")).SelectMany(p => p["body"]["Dados"]).Cast<JObject>().ToList();
        }

        private static string Sha256(string texto)
        {
            using (var sha = SHA256.Create())
            {
                // Lowercase hex via "x2", giving 64 characters to compare with the stored Senha.
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(texto)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Receives the Situacao and NomeArquivoLog columns read back by Consulte.
        /// </summary>
        public class Importacao
        {
            public string Situacao { get; set; }
            public string NomeArquivoLog { get; set; }
        }

        [Fact]
        public void ImportacaoCursoOnlineProcessar_executa_a_importacao()
        {
            // Single asserts that exactly one request is sent.
            var pedido = _servico.Envie(new ImportacaoCursoOnlineProcessar()).Single();

            // Lowercase exec with a bracketed schema, so filters on "EXEC" would not catch it.
            Assert.Equal("exec [dbo].[PROC_Executar_ImportacaoCursoOnline]", pedido.Sql);
            Assert.Equal("recorded", pedido.Resultado);
        }

        [Fact]
        public void ImportacaoCursoPresencialProcessar_importa_agenda_e_depois_participacao()
        {
            var pedidos = _servico.Envie(new ImportacaoCursoPresencialProcessar());

            // Agenda import runs before participation import, and nothing else is sent.
            Assert.Equal(new[] { "exec [dbo].[PROC_Executar_ImportacaoAgendaCursoPresencial]", "exec [dbo].[PROC_Executar_ImportacaoParticipacaoCursoPresencial]" },
                pedidos.Select(p => p.Sql));
            Assert.All(pedidos, p => Assert.Equal("recorded", p.Resultado));
        }

        [Fact]
        public void ImportacaoParticipacaoCursoOnline_so_confirma_a_mensagem()
        {
            // The message is acknowledged without any database request.
            Assert.Empty(_servico.Envie(new ImportacaoParticipacaoCursoOnlineEvento()));
        }
    }
}
