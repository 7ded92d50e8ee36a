/*
 * Runs the post-import work for user integration through the shared `_dbContext`: database
 * routines, tree rebuilds over HTTP, translation-table refreshes, a country-code lookup and the
 * mapping of an incoming user view model to the integration DTO. `RotinasIntegracaoConsolidada`
 * decides which stored procedures run from three sources: the enabled modules in
 * `ModulosDAO.Modulos`, configuration keys, and a visibility flag read from the database.
 * `FinishAtualizarArquivoDepartamento` builds two admin URLs from the product's base URL and calls
 * them through `HTTPGetUrl`, which logs failures instead of throwing. `Mapear` is a pure
 * transformation and touches neither the database nor HTTP.
 */
using br.ixvanor.produto.core.dominio.Core.Infra;
using br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.mensagens.consumidor.Models;
using Castle.Core;
using Dapper;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Runtime.Remoting;
using Core = br.ixvanor.produto.core.dominio.Core;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioProcessar : HandleMessageBase<ImportacaoUsuarioProcessar>
    {
        /// <summary>
        /// Runs the database routines in a fixed sequence and returns `retorno` unchanged. The
        /// sequence is: PDI hierarchy when "pdi" is enabled; position data and then LMS hierarchy
        /// when "lms" is enabled; role and student creation in every case; the selection algorithm
        /// when configured; W3 content when `PossuiIntegracaoW3` is true; and visibility when the
        /// flag is set. Module names are matched exactly and case-sensitively. An exception from
        /// any step stops every step after it.
        /// </summary>
        private ResultadosDaIntegracao RotinasIntegracaoConsolidada(ResultadosDaIntegracao retorno)
        {
            _log.Debug("[DEBUG] Executando 'RotinasIntegracaoConsolidada'.");

            if (ModulosDAO.Modulos.Any(x => x == "pdi"))
            {
                _log.Debug("[DEBUG] Executando 'RotinasIntegracaoConsolidada.ExecutarProcedureUsuarioHierarquiaPDI'.");

                _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaPDI);

                _log.Debug("[DEBUG] 'RotinasIntegracaoConsolidada.ExecutarProcedureUsuarioHierarquiaPDI' finalizado.");
            }

            // Within this block the position-data procedure runs before the LMS hierarchy
            // procedure.
            if (ModulosDAO.Modulos.Any(x => x == "lms"))
            {
                _log.Debug("[DEBUG] Executando 'RotinasIntegracaoConsolidada.ExecutarProcedureAtualizarDadosDaPosicao'.");

                // A null IdUsuario is passed to the position update, so no single record filters
                // it.
                _dbContext.Execute(Queries.ExecutarProcedureAtualizarDadosDaPosicao, new { IdUsuario = (int?)null, Nome = string.Empty });

                _log.Debug("[DEBUG] 'RotinasIntegracaoConsolidada.ExecutarProcedureAtualizarDadosDaPosicao' finalizado.");

                _log.Debug("[DEBUG] Executando 'RotinasIntegracaoConsolidada.ExecutarProcedureUsuarioHierarquiaLMS'.");

                _dbContext.Execute(Queries.ExecutarProcedureUsuarioHierarquiaLMS);

                _log.Debug("[DEBUG] 'RotinasIntegracaoConsolidada.ExecutarProcedureUsuarioHierarquiaLMS' finalizado.");
            }

            _log.Debug("[DEBUG] Executando 'RotinasIntegracaoConsolidada.CriarAluno'.");

            // The role statement runs before the student statement, and both run whatever modules
            // are enabled.
            _dbContext.Execute(Queries.SqlCriarPapel);
            _dbContext.Execute(Queries.SqlCriarAluno);

            _log.Debug("[DEBUG] 'RotinasIntegracaoConsolidada.CriarAluno' finalizado.");

            // The flag query gets an empty parameter object, and only its first row is read below.
            var importacaoPodeMantVisibilidade = _dbContext.Query<int>(Queries.ObterFlagSePodeManterVisibilidadeEmImportacaoEmMassaEIntegracao, new
            {
            });

            // Only the first row decides the flag. For example, rows [1] or [1, 0] give true,
            // while [0] or no rows give false. The same flag feeds both the selection algorithm's
            // `SeguirVisibilidade` and the final visibility step.
            bool integrarVisibilidade = importacaoPodeMantVisibilidade.Any() && importacaoPodeMantVisibilidade.First() == 1 ? true : false;

            // The configuration value goes through `Boolean.Parse`, so only "true" or "false", in
            // any casing and with surrounding spaces, is accepted. Any other text throws a
            // `FormatException`, and none of the remaining routines run. When the key is missing,
            // the default "true" runs the algorithm.
            if (Boolean.Parse(Configuracoes.ObterValorDaChaveComDefault("DeveExecutarAlgoritmoDeSelecao", "true")))
            {
                _log.Debug("[DEBUG] Executando 'RotinasIntegracaoConsolidada.ExecutarProcedureAlgoritmoSelecaoParaUsuario'.");

                // SeguirVisibilidade follows the visibility flag: 1 when visibility is kept, 0
                // otherwise. The command timeout comes from configuration in seconds, default 1800
                // (30 minutes), because this routine can outlast the default timeout.
                _dbContext.Execute(Queries.ExecutarProcedureAlgoritmoSelecaoParaUsuario, new
                {
                    IdUsuario = 0,
                    SeguirVisibilidade = integrarVisibilidade ? 1 : 0
                },
                true,
                Int32.Parse(Configuracoes.ObterValorDaChaveComDefault("TimeOutAlgoritmoDeSelecao", "1800")));

                _log.Debug("[DEBUG] 'RotinasIntegracaoConsolidada.ExecutarProcedureAlgoritmoSelecaoParaUsuario' finalizado.");
            }

            // The W3 check decides whether the W3 content update runs; it passes a null
            // `IdUsuario`, so the update is not tied to one user.
            var possuiIntegracaoComW3 = PossuiIntegracaoW3();

            if (possuiIntegracaoComW3)
            {
                _log.Debug("[DEBUG] Executando 'RotinasIntegracaoConsolidada.ExecutarProcedureAtualizarConteudosUsuarioW3AcervoPDI'.");

                _dbContext.Execute(Queries.ExecutarProcedureAtualizarConteudosUsuarioW3AcervoPDI, new
                {
                    IdUsuario = (int?)null
                });

                _log.Debug("[DEBUG] 'RotinasIntegracaoConsolidada.ExecutarProcedureAtualizarConteudosUsuarioW3AcervoPDI' finalizado.");
            }

            // This step comes last and reuses the flag computed before the selection algorithm.
            // Both user filters are passed as null.
            if (integrarVisibilidade)
            {
                _log.Debug("[DEBUG] Executando 'RotinasIntegracaoConsolidada.ExecutarProcedureAtualizarSeguirVisibilidade'.");
                _dbContext.Execute(Queries.ExecutarProcedureAtualizarSeguirVisibilidade, new
                {
                    IdUsuario = (int?)null,
                    IdsUsuario = (string)null
                });

                _log.Debug("[DEBUG] 'RotinasIntegracaoConsolidada.ExecutarProcedureAtualizarSeguirVisibilidade' finalizado.");
            }

            _log.Debug("[DEBUG] 'RotinasIntegracaoConsolidada' finalizado.");

            return retorno;
        }

        /// <summary>
        /// Reads the first row of the product configuration and gives `UrlBase` a trailing slash,
        /// then requests the department-tree rebuild URL and the target-audience-tree rebuild URL.
        /// For example, a base ending in "app" becomes "app/", which yields
        /// "app/Admin/Relatorios/RecriarArvoreDepartamentos". `First()` throws when the
        /// configuration query returns no rows. The method returns 0 however the HTTP calls end.
        /// </summary>
        private int FinishAtualizarArquivoDepartamento()
        {
            var result = _dbContext.Query<dynamic>(SqlListarConfiguracoesProduto).First();

            string baseUrl = (string)result.UrlBase;
            if (!baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl + "/";
            }

            string urlDepartamentos = string.Format("{0}Admin/Relatorios/RecriarArvoreDepartamentos", baseUrl);
            string urlPublicosAlvo = string.Format("{0}Admin/Relatorios/RecriarArvorePublicosAlvo", baseUrl);

            // Departments are requested before target audiences. `HTTPGetUrl` catches its own
            // exceptions, so a failure on the first URL does not stop the second.
            HTTPGetUrl(urlDepartamentos);
            HTTPGetUrl(urlPublicosAlvo);

            return 0;
        }

        /// <summary>
        /// Looks up the ISO code for a translated country name. `First()` throws an
        /// `InvalidOperationException` when no row matches `nome`, so callers get an exception, not
        /// null, for unknown names.
        /// </summary>
        private string ObterCodigoIsoDoPaisPelaTraducao(string nome)
        {
            string codigoIso = _dbContext.Query<string>(SqlObterCodigoIsoDoPais, new
            {
                nome
            }).First();

            return codigoIso;
        }

        /// <summary>
        /// Runs the six translation procedures one after another with an empty parameter object and
        /// returns 0. A SQL exception from any of them propagates and skips the procedures after
        /// it.
        /// </summary>
        private int AtualizarTabelasDeTraducao()
        {
            _dbContext.Execute("EXEC PROC_T_DepartamentoTraducao", new { });
            _dbContext.Execute("EXEC PROC_T_CargoTraducao", new { });
            _dbContext.Execute("EXEC PROC_T_EmpresaCargoNivelTraducao", new { });
            _dbContext.Execute("EXEC PROC_T_EmpresaTraducao", new { });
            _dbContext.Execute("EXEC PROC_T_EmpresaUnidadeTraducao", new { });
            _dbContext.Execute("EXEC PROC_T_PaisTraducao", new { });
            return 0;
        }

        /// <summary>
        /// Sends a GET request, ignores the response body and closes the response. `GetResponse`
        /// throws a `WebException` for error status codes as well as for connection failures. Every
        /// exception here is logged with the URL and swallowed, so callers cannot tell whether the
        /// request succeeded.
        /// </summary>
        private void HTTPGetUrl(string url)
        {
            try
            {
                HttpWebRequest httpRequest = WebRequest.Create(url) as HttpWebRequest;
                HttpWebResponse httpResponse = httpRequest.GetResponse() as HttpWebResponse;
                var teste = httpResponse.GetResponseStream();
                httpResponse.Close();

            }
            catch (Exception ex)
            {
                _log.Error($"Url: {url}", ex);
            }
        }

        /// <summary>
        /// Copies the user's scalar fields to a new `IntegracaoDeUsuarioDTO`. Target audiences are
        /// reduced to their client identifiers and access groups to their names. `PublicosAlvo`,
        /// `GruposAcessoUsuario` and `Documento` are dereferenced without checks, so they must not
        /// be null.
        /// </summary>
        private IntegracaoDeUsuarioDTO Mapear(IntegrarUsuarioViewModel usuario)
        {
            var publicosAlvo = new List<Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioPublicoAlvoDTO>();
            var gruposAcessoUsuario = new List<Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioGrupoAcessoUsuarioDTO>();

            foreach (var publicoAlvo in usuario.PublicosAlvo)
            {
                publicosAlvo.Add(new Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioPublicoAlvoDTO()
                {
                    IdentificadorDoCliente = publicoAlvo.IdentificadorDoCliente
                });
            }

            foreach (var grupoAcessoUsuario in usuario.GruposAcessoUsuario)
            {
                gruposAcessoUsuario.Add(new Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioGrupoAcessoUsuarioDTO()
                {
                    Nome = grupoAcessoUsuario.Nome
                });
            }

            var usuarioDTO = new Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioDTO()
            {
                Documento = new Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioDocumentoDTO()
                {
                    Numero = usuario.Documento.Numero,
                    Tipo = usuario.Documento.Tipo
                },
                Nome = usuario.Nome,
                Login = usuario.Login,
                Email = usuario.Email,
                Endereco = usuario.Endereco,
                TelefoneDeContato = usuario.TelefoneDeContato,
                DataDeNascimento = usuario.DataDeNascimento,
                Sexo = usuario.Sexo,
                EstadoCivil = usuario.EstadoCivil,
                CodigoIsoDoPais = usuario.CodigoIsoDoPais,
                SiglaDoIdioma = usuario.SiglaDoIdioma,
                Perfil = usuario.Perfil,
                Status = usuario.Status,
                EnviarEmailComASenhaNoCadastro = usuario.EnviarEmailComASenhaNoCadastro,
                AceitouTermoDeUso = usuario.AceitouTermoDeUso,
                DataDeAdmissao = usuario.DataDeAdmissao,
                Matricula = usuario.Matricula,
                PublicosAlvo = publicosAlvo,
                GruposAcessoUsuario = gruposAcessoUsuario,
                AtualizarPublicoAlvo = usuario.AtualizarPublicoAlvo,
                AtualizarGrupoAcessoUsuario = usuario.AtualizarGrupoAcessoUsuario,
                AtualizarPerfil = usuario.AtualizarPerfil
            };

            // Profiles are compared upper-cased, so "Administrador" matches "ADMINISTRADOR", and a
            // null `Perfil` throws here. Company, unit, department and position are skipped
            // entirely for "USUARIOEXTERNO". For "ADMINISTRADOR" each one is set only when its
            // source is non-null. For any other profile each one is set unconditionally, so its
            // source must be non-null.
            if (!usuario.Perfil.ToUpper().Equals("USUARIOEXTERNO"))
            {
                // For an administrator with a null `Empresa`, this condition is false and
                // `usuarioDTO.Empresa` keeps its default. For a non-administrator it is true,
                // whatever `Empresa` holds.
                if (!usuario.Perfil.ToUpper().Equals("ADMINISTRADOR") || (usuario.Perfil.ToUpper().Equals("ADMINISTRADOR") && usuario.Empresa != null))
                {
                    usuarioDTO.Empresa = new Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioEmpresaDTO()
                    {
                        IdentificadorDoCliente = usuario.Empresa.IdentificadorDoCliente
                    };
                }

                if (!usuario.Perfil.ToUpper().Equals("ADMINISTRADOR") || (usuario.Perfil.ToUpper().Equals("ADMINISTRADOR") && usuario.Unidade != null))
                {
                    usuarioDTO.Unidade = new Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioUnidadeDTO()
                    {
                        IdentificadorDoCliente = usuario.Unidade.IdentificadorDoCliente
                    };
                }

                if (!usuario.Perfil.ToUpper().Equals("ADMINISTRADOR") || (usuario.Perfil.ToUpper().Equals("ADMINISTRADOR") && usuario.Departamento != null))
                {
                    usuarioDTO.Departamento = new Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioDepartamentoDTO()
                    {
                        IdentificadorDoCliente = usuario.Departamento.IdentificadorDoCliente
                    };
                }

                if (!usuario.Perfil.ToUpper().Equals("ADMINISTRADOR") || (usuario.Perfil.ToUpper().Equals("ADMINISTRADOR") && usuario.Cargo != null))
                {
                    usuarioDTO.Cargo = new Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioCargoDTO()
                    {
                        IdentificadorDoCliente = usuario.Cargo.IdentificadorDoCliente
                    };
                }
            }

            // A leader is attached only when it has a document whose number and type are both
            // non-empty; otherwise `Lider` keeps its default. For example, a leader document with
            // a number but an empty type is dropped.
            if (usuario.Lider != null && usuario.Lider.Documento != null)
            {
                if (!String.IsNullOrEmpty(usuario.Lider.Documento.Numero) && !String.IsNullOrEmpty(usuario.Lider.Documento.Tipo))
                {
                    usuarioDTO.Lider = new Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioLiderDTO()
                    {
                        Documento = new Core.DTO.Integracao.Usuario.IntegracaoDeUsuarioDocumentoDTO()
                        {
                            Numero = usuario.Lider.Documento.Numero,
                            Tipo = usuario.Lider.Documento.Tipo
                        }
                    };
                }
            }

            return usuarioDTO;
        }
    }
}
