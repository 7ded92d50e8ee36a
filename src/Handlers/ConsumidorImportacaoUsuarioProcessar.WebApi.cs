/*
 * Sends a batch of users to a web API and applies the reply to the local Usuario table.
 * IntegrarUsuarioWebApi first gets a client-credentials token through TokenWebApi and posts the
 * serialized batch with it as a bearer token. It writes the request and the reply into one
 * timestamped log folder and deserializes the reply. Unless the reply carries a general error,
 * AlterarSenhaUsuariosNovos then sets the status, and under most password rules a new password,
 * for each user the API reports as created. The other private helpers map numeric codes to names,
 * build a department chain from semicolon lists, and write an unexpected-error spreadsheet.
 */
using br.ixvanor.produto.core.dominio.Core.DTO;
using br.ixvanor.produto.core.dominio.Core.DTO.Integracao;
using br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario;
using br.ixvanor.produto.core.dominio.Core.Extensions;
using br.ixvanor.produto.core.dominio.Core.ObjetosValor;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.Models;
using Dapper;
using log4net;
using Newtonsoft.Json;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Schema;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioProcessar : HandleMessageBase<ImportacaoUsuarioProcessar>
    {
        #region Public methods

        /// <summary>
        /// Returns the web API's deserialized reply. import is dynamic and is read in
        /// AlterarSenhaUsuariosNovos for RegraSenha, which must name an ImportacaoUsuarioRegraSenha
        /// member, and DeveTrocarSenha, which must convert to a boolean. Every failure inside the
        /// try is logged and rethrown.
        /// </summary>
        public ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO>
            IntegrarUsuarioWebApi(
                IxvaNor.Produto.WebApi.Models.IntegrarUsuario.IntegracaoUsuariosViewModel obj,
                dynamic import)
        {
            _log.Debug("Método IntegrarUsuariosWebApi a executar");
            
            var token = TokenWebApi();

            // TokenWebApi returns the body whatever the HTTP status. This exact body is the only
            // one treated as rejected keys; any other body goes on to be parsed as JSON below.
            if (token == "{\"error\":\"invalid_client\"}")
            {
                throw new Exception("As chaves de autenticação da webapi são inválidas.");
            }

            // The token is parsed into a dynamic object so access_token can be read without a
            // typed model. This runs outside the try, so a body that is not JSON throws before any
            // request is sent and is not logged by the handlers below.
            dynamic tokenDesserializado = JsonConvert.DeserializeObject(token, typeof(object));

            // Each call builds its own HttpClient, and the using disposes it when the method
            // returns or throws.
            using (var httpCliente = new HttpClient())
            {
                try
                {
                    _log.Debug("realizando as configurações do httpCliente método IntegrarUsuarioWebApi");

                    httpCliente.BaseAddress = new Uri(ConfigurationManager.AppSettings["UrlWebApi"]);
                    httpCliente.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpCliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Convert.ToString(tokenDesserializado.access_token));
                    // TimeOutWebApi is read as minutes, so "2" gives a two-minute timeout.
                    // double.Parse throws if the setting is missing or not a number.
                    httpCliente.Timeout = TimeSpan.FromMinutes(double.Parse(ConfigurationManager.AppSettings["TimeOutWebApi"]));
                    string envio = JsonConvert.SerializeObject(obj);
                    // The request and its response are logged in one folder, named when the call
                    // starts.
                    var pastaLog = DateTime.Now.ToString("yyyyMMddHHmmss");
                    RegistrarLogEnvio(envio, pastaLog);

                    var content = new StringContent(envio, Encoding.UTF8, "application/json");

                    _log.Debug("realizando a chamada para enviar os dados da importação para webapi");

                    // .Result wraps failures in an AggregateException. Network errors and timeouts
                    // here therefore reach the generic catch, while a non-success status thrown by
                    // EnsureSuccessStatusCode reaches the HttpRequestException catch.
                    var response = httpCliente.PostAsync("api/integrar/importacaoEmMassa", content).Result;

                    // A non-success status throws before the body is read, so the log folder then
                    // holds only envio.json.
                    response.EnsureSuccessStatusCode();

                    var resultMsg = response.Content.ReadAsStringAsync().Result;

                    _log.Debug(string.Format("result: {0}", resultMsg));

                    RegistrarLogRetorno(resultMsg, pastaLog);

                    var log = JsonConvert.DeserializeObject<ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO>>(resultMsg);

                    // A general error returns before passwords are updated. A rejected record does
                    // not hold back the users created with it in this batch: they get their status
                    // and password too.
                    if (log.ErroGeral != null)
                    {
                        _log.Error("Erro geral na web api");
                        return log;
                    }

                    // Both remaining paths update the created users and return the same reply;
                    // this branch only adds an error log entry.
                    if (log.RegistrosComErro.Any())
                    {
                        _log.Error("Alguns registros não foram importados, ver log retorno.json");
                        AlterarSenhaUsuariosNovos(log, import);
                        return log;
                    }

                    _log.Debug("Chamada do método AlterarSenhaUsuariosNovos");

                    AlterarSenhaUsuariosNovos(log, import);

                    return log;
                }
                catch (HttpRequestException e)
                {
                    _log.Error(string.Format("Erro no envio de dados para a webAPI: {0}, InnerException: {1} ", 
                        e.Message, e.InnerException?.Message));
                    // A bare throw keeps the original stack trace for the caller.
                    throw;
                }
                catch (Exception e)
                {
                    _log.Error(string.Format("Erro genérico no Método IntegrarUsuarioWebApi : {0}, InnerException: {1}",
                        e.Message, e.InnerException?.Message));

                    throw;
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Writes the request to envio.json under DiretorioLogRetorno/pasta, creating the folder
        /// first when it does not exist.
        /// </summary>
        private void RegistrarLogEnvio(string envio, string pasta)
        {
            string caminho = ConfigurationManager.AppSettings["DiretorioLogRetorno"];
            // The folder is the one the caller names for this call, so its request and response
            // land side by side.
            caminho = Path.Combine(caminho, pasta);

            if (!Directory.Exists(caminho))
                Directory.CreateDirectory(caminho);
            File.WriteAllText($"{caminho}\\envio.json", JsonConvert.SerializeObject(envio, Formatting.Indented));
        }

        /// <summary>
        /// Writes the raw response body beside envio.json. WriteAllText overwrites an existing
        /// file, so two calls that start in the same second and share a folder keep only the later
        /// reply.
        /// </summary>
        private void RegistrarLogRetorno(string retorno, string pasta)
        {
            string caminho = ConfigurationManager.AppSettings["DiretorioLogRetorno"];
            caminho = Path.Combine(caminho, pasta);

            if (!Directory.Exists(caminho))
                Directory.CreateDirectory(caminho);

            File.WriteAllText($"{caminho}\\retorno.json", retorno);
        }       

        /// <summary>
        /// Posts an OAuth2 client_credentials form to the relative path "token" and returns the
        /// body as text without checking the status, so error bodies reach the caller, which checks
        /// for invalid_client. A missing WebApiClientId or WebApiClientSecret makes ToString throw,
        /// and the generic catch logs and rethrows it.
        /// </summary>
        private string TokenWebApi()
        {
            _log.Debug("Método TokenWebApi a executar");

            using (var httpCliente = new HttpClient())
            {
                try
                {
                    _log.Debug("realizando as configurações do httpCliente método TokenWebApi");

                    httpCliente.BaseAddress = new Uri(ConfigurationManager.AppSettings["UrlWebApi"]);

                    string client_id = ConfigurationManager.AppSettings["WebApiClientId"].ToString();
                    string client_secret = ConfigurationManager.AppSettings["WebApiClientSecret"].ToString();

                    var form = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("grant_type", "client_credentials"),
                        new KeyValuePair<string, string>("client_id", client_id),
                        new KeyValuePair<string, string>("client_secret", client_secret)
                    });

                    httpCliente.Timeout = TimeSpan.FromMinutes(double.Parse(ConfigurationManager.AppSettings["TimeOutWebApi"]));

                    _log.Debug("realizando a chamada para obter o token");

                    // GetAwaiter().GetResult() rethrows the original exception rather than an
                    // AggregateException, so a network failure here does reach the
                    // HttpRequestException catch.
                    var response = httpCliente.PostAsync("token", form).ConfigureAwait(false).GetAwaiter().GetResult();

                    var result = response.Content.ReadAsStringAsync().Result;

                    _log.Debug("Retornando token");

                    return result;
                }
                catch (HttpRequestException e)
                {
                    _log.Error(string.Format("Erro Http ao obter o token: {0}, InnerException: {1}",
                        e.Message, e.InnerException?.Message));

                    throw;
                }
                catch (Exception e)
                {
                    _log.Error(string.Format("Erro genérico obter o token: {0}, InnerException: {1}",
                       e.Message, e.InnerException?.Message));

                    throw;
                }
            }
        }

        /// <summary>
        /// Maps the codes "1" to "3" to names. Any other input, including null, is returned
        /// unchanged.
        /// </summary>
        private string ObterSexo(string sexo)
        {
            switch (sexo)
            {
                case "1":
                    sexo = "Masculino";
                    break;
                case "2":
                    sexo = "Feminino";
                    break;
                case "3":
                    sexo = "NaoInformado";
                    break;
            }

            return sexo;
        }

        /// <summary>
        /// Maps the codes "1" to "6" to document type names, so "4" gives "FacebookId". Any other
        /// value comes back as given, so "7" stays "7".
        /// </summary>
        private string ObterTipoDocumento(string tipo)
        {
            switch (tipo)
            {
                case "1":
                    tipo = "Cpf";
                    break;
                case "2":
                    tipo = "Rg";
                    break;
                case "3":
                    tipo = "Passaporte";
                    break;
                case "4":
                    tipo = "FacebookId";
                    break;
                case "5":
                    tipo = "Outro";
                    break;
                case "6":
                    tipo = "Office365Id";
                    break;
            }

            return tipo;
        }

        /// <summary>
        /// Only "1", "3", "5" and "7" are mapped; any other code, such as "2", is returned as it
        /// came.
        /// </summary>
        private string ObterPerfil(string perfil)
        {
            switch (perfil)
            {
                case "1":
                    perfil = "Administrador";
                    break;
                case "3":
                    perfil = "Usuario";
                    break;
                case "5":
                    perfil = "UsuarioExterno";
                    break;
                case "7":
                    perfil = "Consultor";
                    break;
            }

            return perfil;
        }

        /// <summary>
        /// Both inputs are semicolon lists ordered from root to leaf and must have the same length,
        /// or indexing the codes throws. For "A;B;C" with "1;2;3", the result is C with parent B,
        /// whose parent is A.
        /// </summary>
        private IntegrarUsuarioDepartamentoViewModel ObterArvoreDepartamento(string departamentos, string codigoClienteDepartamento)
        {
            // Splitting an empty string gives one empty element, so an empty list yields a single
            // node with an empty name. Codes beyond the number of names are ignored.
            string[] arvoreDepartamentos = departamentos.Split(';');
            string[] arvoreCodigoClienteDepartamento = codigoClienteDepartamento.Split(';');

            List<IntegrarUsuarioDepartamentoViewModel> departamentosDaArvore = new List<IntegrarUsuarioDepartamentoViewModel>();
            // This instance is returned only when there is a single department. With two or more,
            // the loop below replaces it with the leaf node.
            IntegrarUsuarioDepartamentoViewModel integrarUsuarioDepartamentoViewModel = new IntegrarUsuarioDepartamentoViewModel();

            for (var i = 0; i < arvoreDepartamentos.Length; i++)
            {
                departamentosDaArvore.Add(new IntegrarUsuarioDepartamentoViewModel
                {
                    Nome = arvoreDepartamentos[i],
                    IdentificadorDoCliente = arvoreCodigoClienteDepartamento[i]
                });
            }

            // Going from leaf to root links each node to its predecessor in the list, and the
            // leaf is returned.
            for (var i = arvoreDepartamentos.Length - 1; i > 0; i--)
            {
                departamentosDaArvore[i].DepartamentoPai = departamentosDaArvore[i - 1];
                // This is assigned on every pass but always to the same last node, so the result
                // does not depend on the number of passes.
                integrarUsuarioDepartamentoViewModel = departamentosDaArvore[arvoreDepartamentos.Length - 1];
            }

            // With one name the linking loop does not run, so the node's fields are copied into
            // the fresh instance. "A" with "1" gives Nome A, IdentificadorDoCliente 1 and no
            // parent.
            if (arvoreDepartamentos.Length == 1)
            {
                foreach (var departamento in departamentosDaArvore)
                {
                    integrarUsuarioDepartamentoViewModel.Nome = departamento.Nome;
                    integrarUsuarioDepartamentoViewModel.IdentificadorDoCliente = departamento.IdentificadorDoCliente;
                }
            }

            return integrarUsuarioDepartamentoViewModel;
        }

        /// <summary>
        /// Runs one UPDATE per created record, matched on document number and type, and returns 0
        /// on success. Any exception is logged and rethrown.
        /// </summary>
        private int AlterarSenhaUsuariosNovos(
            ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO> log,
            dynamic import)
        {
            _log.Debug("Método AlterarSenhaUsuariosNovos a executar");

            try
            {
                // True when the rule is SemTrocaDeSenha, and then the password column is left out
                // of the update. Enum.Parse throws if RegraSenha does not match a member name.
                var semTrocaDeSenha = (ImportacaoUsuarioRegraSenha)Enum.Parse(typeof(ImportacaoUsuarioRegraSenha), (string)import.RegraSenha) == ImportacaoUsuarioRegraSenha.SemTrocaDeSenha;
                var registrosCadastrados = log.RegistrosCadastrados;

                // Each record is a separate Execute call. If one throws, the loop stops, earlier
                // rows stay updated and later records are not touched.
                foreach (var item in registrosCadastrados)
                {
                    // The statement is rebuilt for every record. Values travel as Dapper
                    // parameters and are never concatenated into the SQL.
                    var sql = @"UPDATE Usuario SET Status = @Status";

                    if (!semTrocaDeSenha)
                    {
                        sql += ", Senha = @Senha";
                    }

                    sql += " WHERE Documento = @Documento AND DocumentoTipo = @DocumentoTipo";

                    // Senha is null under SemTrocaDeSenha, where the SQL has no @Senha. Status is
                    // TrocarSenha's string value when DeveTrocarSenha is true, and otherwise the
                    // status the web API returned for that record.
                    _dbContext.Execute(sql,
                    new
                    {
                        Senha = semTrocaDeSenha ? null : GeneratePassword(import, item.Dados.Documento.Numero),
                        Documento = item.Dados.Documento.Numero,
                        DocumentoTipo = item.Dados.Documento.Tipo,
                        Status = (Boolean)import.DeveTrocarSenha ? UsuarioStatus.TrocarSenha.GetStringValue() : item.Dados.Status,
                    });
                }

                return 0;
            }
            catch (Exception e)
            {
                _log.Error(string.Format("Exception no método AlterarSenhaUsuariosNovos: {0}, InnerException: {1}",
                    e.Message, e.InnerException?.Message));
                throw e;
            }
        }

        #endregion

        #region Error generation methods

        /// <summary>
        /// Passes TEMPLATE_INCONSISTENCY_LOG and a target path in LOG_DIRECTORY to
        /// WorksheetHandler.Write, whose callback fills the first data row with the exception's
        /// details. It returns a failed OperationResult that carries the import id, the file name
        /// and the Erro_Inesperado status.
        /// </summary>
        private OperationResult<object> GenerateUnexpectedErrorLog(int id, Exception exception)
        {
            // The file name has the import's id and one-second resolution, so two imports failing
            // in the same second write to two files.
            var time = DateTime.Now.ToString("ddMMyyyy_HHmmss");

            var path = string.Format("{0}\\log_erro_inesperado_{1}_{2}.xlsx", this.LOG_DIRECTORY, id, time);

            var template = string.Format("{0}", this.TEMPLATE_INCONSISTENCY_LOG);

            _log.Debug("[DEBUG] Gerando log erro inesperado...");
            WorksheetHandler.Write(template, path, (worksheets) =>
            {
                var worksheet = worksheets[1];

                // Row 2 gets 0 in column 1. Column 2 gets the message, inner message, stack trace
                // and source, separated by line breaks; a null inner exception leaves that part
                // empty.
                worksheet.Cells[2, 1].Value = 0;

                worksheet.Cells[2, 2].Value = string.Format("Mensagem: {0} \r\n InnerException: {1} \r\n StackTrace:{2} \r\n Source:{3}",
                    exception.Message, exception.InnerException?.Message, exception.StackTrace, exception.Source);
            });
            _log.Debug(string.Format("[DEBUG] Gerado log erro inesperado em: {0}.", path));

            // Only the file name is returned, without LOG_DIRECTORY, and the status is the enum
            // member's name.
            return OperationResult<object>.Create(new
            {
                Id = id,
                Log = Path.GetFileName(path),
                Status = ImportacaoUsuarioSituacao.Erro_Inesperado.ToString()
            }, false);
        }

        #endregion
    }
}
