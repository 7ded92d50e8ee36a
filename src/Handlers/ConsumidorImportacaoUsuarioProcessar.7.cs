using br.ixvanor.produto.core.dominio.Core.DTO.Integracao;
using br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario;
using br.ixvanor.produto.core.dominio.Core.Infra;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.Base;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.mensagens.consumidor.Models;
using br.ixvanor.produto.mensagens.consumidor.Utils;
using br.ixvanor.produto.mensagens.consumidor.Utils.MontarPlanilhas;
using IxvaNor.Produto.WebApi.Models.IntegrarUsuario;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioProcessar : HandleMessageBase<ImportacaoUsuarioProcessar>
    {
        public ConsumidorImportacaoUsuarioProcessar(DataAccess.Contracts.IDbContext dbContext) : base(dbContext)
        {
        }

        /// <summary>
        /// Reads the user spreadsheet from storage, posts its rows to the integration API in one
        /// request, logs the outcome, then uploads the feedback sheet and the run log. Any
        /// exception marks the import as errored and is rethrown so the bus sees the failure.
        /// </summary>
        protected override void Process(ImportacaoUsuarioProcessar message)
        {
            Logar("Mensagem recebida: " + this.GetType() + " \n" + "message.DadosImportacaoUsuario: " + message.DadosImportacaoUsuario.ToString());
            Logar("", fecharLog: true);

            var inicioDoProcessamento = DateTime.Now;
            var totalDeRegistros = 0;
            var resultadosIntegracao = new ResultadosDaIntegracao();
            byte[] arquivo = null;
            Logar("Montando a string " + message.ToString());

            var planilhaUsuario = new MontarPlanilhaUsuario(Configuracoes.RobotUsuariosConfiguration);
            try
            {
                var cloudStorageName = Configuracoes.CloudStorageContainerNames.Usuario;

                Logar("", true);
                Logar("Baixando o arquivo do storage... Container: " + cloudStorageName + ", Arquivo: " + Environment.NewLine + message.LocalArquivo + Environment.NewLine + "log.File: " + this, true);
                arquivo = DominiosDAO.BuscarArquivo(message.LocalArquivo, cloudStorageName);
                Logar("Arquivo baixado com sucesso", true);
                Logar("", true);

                Logar("Listando registros do arquivo de integração... log.file: " + this, true);
                var registrosDoArquivo = DominiosDAO.ArquivoModeloDeIntegracaoDeUsuario(arquivo);
                Logar("Registros listados.", true);

                // A file with only one row holds just the column titles, so one row counts as
                // empty, the same as null.
                if (registrosDoArquivo == null || registrosDoArquivo.Count() <= 1)
                {
                    Logar("Parando o processamento, pois o arquivo não possui nenhum registro.");
                    Logar("", fecharLog: true);
                    return;
                }

                Logar("Desconsiderando a primeira linha da planilha, pois é referente aos títulos das colunas.");
                // The header row is dropped before counting, so a sheet of 101 rows reports 100
                // records.
                registrosDoArquivo.RemoveAt(0);
                totalDeRegistros = registrosDoArquivo.Count();
                Logar("", true);

                // This only measures download and parsing time; the API call has not started yet.
                var tempoDeProcessamento = (DateTime.Now - inicioDoProcessamento).TotalSeconds;
                Logar("Tempo gasto até o processamento dos registros: " + tempoDeProcessamento + " segundos.", true);
                Logar("", true);

                Logar("Iniciando o processamento dos " + totalDeRegistros + " registros... log.File: " + this, true);
                {
                    IEnumerable<IntegrarUsuarioViewModel> registrosDaIntegracaoEmJson = RegistrosDaIntegracaoEmJson(registrosDoArquivo);
                    IntegrarUsuariosNaApi(ref resultadosIntegracao, registrosDaIntegracaoEmJson);

                    InformarUsuariosIntegrados(resultadosIntegracao.RegistrosIntegradosEmJson);
                    InformarFalhasDaIntegracao(resultadosIntegracao.FalhaDeIntegracao);
                    InformarFalhasAoCarregarOsRegistros(resultadosIntegracao.FalhaAoCarregarRegistros);
                }
                Logar("Registros processados.", true);
                Logar("", true);

                // The log file is read from disk only after every step above has written to it, so
                // the uploaded copy holds the whole run up to this point.
                var caminhoDaLogDoRobot = Configuracoes.LogConfiguration.LogDirectory + Configuracoes.LogConfiguration.LogFileName;
                byte[] arquivoLog = File.ReadAllBytes(caminhoDaLogDoRobot);

                EnviarOArquivoDeRetornoDaIntegracao(arquivo, arquivoLog);

                Logar("Processamento concluído: Sucessos " + resultadosIntegracao.RegistrosIntegrados.Count() + "; Falhas " + resultadosIntegracao.RegistrosNaoIntegrados.Count());
                Logar("", fecharLog: true);

                // This runs after the log has been closed and uploaded, so failures raised while
                // sending these messages do not appear in the uploaded log file.
                EnviarALogEmMemoriaDaIntegracao(resultadosIntegracao, message);
                LogarSegunda(message, resultadosIntegracao, planilhaUsuario);
            }
            catch (Exception ex)
            {

                Logar("Falha durante o processamento do serviço: " + ex.Message);
                Logar("", fecharLog: true);

                // The second log is written before the status update and the rethrow, so the
                // partial results are kept even when the status update fails.
                LogarSegunda(message, resultadosIntegracao, planilhaUsuario);
                AtualizarStatusImportacaoUsuario(message.DadosImportacaoUsuario.Id, Queries.StatusImportacaoError);
                // Rethrowing with "throw ex" resets the stack trace to this line.
                throw ex;
            }
        }
        /// <summary>
        /// Outro tipo de log
        /// </summary>
        /// <param name="message"></param>
        /// <param name="resultado"></param>
        /// <param name="planilha"></param>
        private void LogarSegunda(ImportacaoUsuarioProcessar message, ResultadosDaIntegracao resultado, MontarPlanilhaUsuario planilha)
        {
            Log log = new Log();
            log.Acao = AcaoLog.Importar;
            log.IdEntidade = message.DadosImportacaoUsuario.Id;
            log.Local = "ConsumidorImportacaoUsuarioProcessar.Process";
            log.Recurso = RecursoLog.ImportacaoUsuario;
            log.Usuario_Id = this.UsuarioLogado;
            log.Usuario_Nome = this.UsuarioLogado;

            log.ExceptionLog = null;

            var contexto = new Dictionary<String, Object>();

            /* Motivo de o log ser um texto: Quando o log é criado, os dados que podemos
             * alterar no futuro, ainda não existem, então sendo, global para que possamos
             * adicionar no futuro. */
            string textoLog = "";
            if (message != null)
                textoLog = "message: " + message.ToString();

            if (resultado != null)
                textoLog += "\r\n" + "resultado: " + resultado.ToString();

            contexto.Add("texto", textoLog);
            contexto.Add("planilha", planilha ?? new MontarPlanilhaUsuario(Configuracoes.RobotUsuariosConfiguration));

            log.Contexto = contexto;

            _dbContext.Execute(Queries.InserirLog, log, true);
        }

        private void IntegrarUsuariosNaApi(ref ResultadosDaIntegracao resultadosIntegracao, IEnumerable<IntegrarUsuarioViewModel> viewModels)
        {
            // A null list is sent as an empty list, so the request still goes out with zero users.
            if (viewModels == null)
                viewModels = new List<IntegrarUsuarioViewModel>();
            Logar("Iniciando a integração de " + viewModels.Count() + " via api...");
            var urlApi = "api/v1/sistema/usuarios/integrar2";
            Logar("Api informada.", true);
            string token = Configuracoes.ConfiguracaoDeAutorizacao.PersonateBasicAuthorizationWithEmail(this.Chave, Configuracoes.EmailDefaultTokenAutoLogin).Parameter;
            using (HttpClient cliente = new HttpClient())
            {
                cliente.BaseAddress = Configuracoes.BaseUriApiIntegrarUsuario;
                cliente.DefaultRequestHeaders.Add("Authorization", "Basic " + token);
                Logar("Criando as tasks para integração", true);

                Logar("Tasks criadas.", true);
                Logar("Executando as tasks.", true);
                Logar("Tasks executadas.", true);

                Logar("Analizando o resultado das integrações.", true);

                // Every error from the request or from reading the reply is swallowed here, so the
                // results stay as they were before the call and the run carries on as if nothing
                // failed.
                try
                {
                    var response = cliente.PostAsJsonAsync(urlApi, new IntegracaoUsuariosViewModel()
                    {
                        ListaUsuarios = viewModels,
                        usuarioChave = this.Chave
                    }).Result;
                    // ".Result" blocks the consumer thread until the request and the reading of
                    // the reply finish.
                    var resultado = response.Content.ReadAsAsync<ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO>>().Result;
                    AnalizarResultado(viewModels.ToList(), resultado.RegistrosIntegrados, resultado.FalhaDeIntegracao, ref resultadosIntegracao);
                }
                catch (Exception ex)
                {

                }
                Logar("Análise concluída.", true);
            }
            Logar("Integração concluída.", true);
        }
        /// <summary>
        /// Analisa o resultado das integrações via api para separar todos os registros integrado com sucesso e os com falha.
        /// Quando os registros são integrados com falha, o tratamento respectivo é realizado. Um desses tratamentos é
        /// o compute dos campos da planilha original.
        /// </summary>
        /// <param name="registrosEnviadosParaIntegracao"></param>
        /// <param name="listaInformandoQuaisItensDevemSerExibidos"></param>
        /// <param name="falhasDaIntegracao"></param>
        /// <param name="resultadoRef"></param>
        private void AnalizarResultado(List<IntegrarUsuarioViewModel> registrosEnviadosParaIntegracao, IEnumerable<BaseDTO> listaInformandoQuaisItensDevemSerExibidos, IEnumerable<ErroIntegracaoMensagemDTO<IntegracaoDeUsuarioDTO>> falhasDaIntegracao, ref ResultadosDaIntegracao resultadoRef)
        {
            /* Destrinchando os registros integrados com sucesso */
            foreach (IntegracaoDeUsuarioDTO itemDTO in listaInformandoQuaisItensDevemSerExibidos)
            {
                // When no sent row matches, a null is added to the results, and Remove on a null
                // simply removes nothing.
                IntegrarUsuarioViewModel itemViewModel = registrosEnviadosParaIntegracao.FirstOrDefault(x => x.Login == itemDTO.Login && x.Chave == itemDTO.Chave);
                resultadoRef.RegistroDaIntegracao.Add(itemViewModel);

                var registrosValidos = new List<IntegrarUsuarioViewModel>();
                registrosValidos.Add(itemViewModel);
                // The new item is placed first and the earlier ones after it, and Distinct then
                // drops any reference that is already there.
                registrosValidos.AddRange(resultadoRef.RegistrosIntegrados);

                resultadoRef.RegistrosIntegrados = registrosValidos.Distinct();
                resultadoRef.RegistrosIntegradosEmJson.Add(itemDTO);

                registrosEnviadosParaIntegracao.Remove(itemViewModel);
            }

            /* Destrinchando os registros integrados com falha. */
            foreach (ErroIntegracaoMensagemDTO<IntegracaoDeUsuarioDTO> itemDTO in falhasDaIntegracao)
            {
                // A failure whose Login and Chave match no sent row is not recorded in the
                // results.
                IntegrarUsuarioViewModel itemViewModel = registrosEnviadosParaIntegracao.FirstOrDefault(x => x.Login == itemDTO.RegistroIntegracao.Login && x.Chave == itemDTO.RegistroIntegracao.Chave);
                /* Computando os dados do registro que não foi integrado. */
                if (itemViewModel != null)
                {
                    var registroIntegracao = itemViewModel;
                    // The failure's Id and Registro replace the values on the sent row, because
                    // that same object is what gets reported.
                    registroIntegracao.Id = itemDTO.RegistroIntegracao.Id;
                    registroIntegracao.Registro = itemDTO.RegistroIntegracao.Registro;

                    resultadoRef.FalhaDeIntegracao.Add(itemDTO);
                    resultadoRef.RegistroDaIntegracao.Add(registroIntegracao);

                    var registrosInvalidos = new List<IntegrarUsuarioViewModel>();
                    registrosInvalidos.Add(registroIntegracao);
                    registrosInvalidos.AddRange(resultadoRef.RegistrosNaoIntegrados);
                    resultadoRef.RegistrosNaoIntegrados = registrosInvalidos.Distinct();
                }

                registrosEnviadosParaIntegracao.Remove(itemViewModel);
            }

            // Rows the API returned neither as a success nor as a failure become failures with
            // this message and no exception.
            foreach (IntegrarUsuarioViewModel viewModel in registrosEnviadosParaIntegracao)
            {
                var erroIntegracaoMensagemDTO = new ErroIntegracaoMensagemDTO<IntegracaoDeUsuarioDTO>();
                erroIntegracaoMensagemDTO.RegistroIntegracao = viewModel;
                erroIntegracaoMensagemDTO.Mensagem = "Não foi possível comparar os dados que foram enviados com os dados recebidos. O login: " + viewModel.Login + " e a chave: " + viewModel.Chave + " não foram encontrados.";
                erroIntegracaoMensagemDTO.ExceptionLog = null;
                resultadoRef.FalhaDeIntegracao.Add(erroIntegracaoMensagemDTO);

                var registrosInvalidos = new List<IntegrarUsuarioViewModel>();
                registrosInvalidos.AddRange(resultadoRef.RegistrosNaoIntegrados);
                registrosInvalidos.Add(viewModel);

                resultadoRef.RegistrosNaoIntegrados = registrosInvalidos.Distinct();
            }
        }

        /// <summary>
        /// Turns the spreadsheet rows into view models with the shared converter; despite the name,
        /// no JSON is produced.
        /// </summary>
        private IEnumerable<IntegrarUsuarioViewModel> RegistrosDaIntegracaoEmJson(List<List<string>> registrosDoArquivo)
        {
            return MontarArquivoModeloDeIntegracaoDeUsuario.RegistrosDoArquivoEmValidViewModels(registrosDoArquivo);
        }

        private void EnviarALogEmMemoriaDaIntegracao(ResultadosDaIntegracao resultadosDaIntegracao, ImportacaoUsuarioProcessar message)
        {
            // Sends one bus message per success and one per failure for the in-memory log.
            foreach (var victoryIntegration in resultadosDaIntegracao.RegistrosIntegradosEmJson)
            {
                var command = new EnviarLogEmMemoriaUsuarioSucesso(victoryIntegration.Login, victoryIntegration.Register, victoryIntegration.ToJson(), message.Chave, message.DadosImportacaoUsuario.ToJson(), message.DadosUsuarioLogado.ToJson());
                EnviarMensagem(command);
            }

            foreach (var failureIntegerate in resultadosDaIntegracao.FalhaDeIntegracao)
            {
                IntegrarUsuarioViewModel registroDaIntegracao = failureIntegerate.RegistroIntegracao as IntegrarUsuarioViewModel;

                // Failures built in AnalizarResultado carry an IntegrarUsuarioViewModel, and any
                // failure that does not stops the loop here, after earlier messages have already
                // been sent.
                if (registroDaIntegracao == null)
                    throw new ArgumentNullException("Precisamos do registro da integração para recuperar o login, register e outros campos.");

                Exception ex = failureIntegerate.ExceptionLog;

                var command = new EnviarLogEmMemoriaUsuarioFalha(registroDaIntegracao.Login,
                                                                 registroDaIntegracao.Register,
                                                                 registroDaIntegracao.ToJson(),
                                                                 failureIntegerate.Mensagem,
                                                                 ex != null ? ex.ToString() : "sem exceção",
                                                                 message.Chave,
                                                                 message.DadosImportacaoUsuario.ToJson(),
                                                                 message.DadosUsuarioLogado.ToJson());
                EnviarMensagem(command);
            }
        }

        private void InformarFalhasDaIntegracao(IEnumerable<ErroIntegracaoMensagemDTO<IntegracaoDeUsuarioDTO>> falhaDeIntegracao)
        {
            Logar("");
            Logar("Falhas na integração: " + falhaDeIntegracao.Count());
            foreach (ErroIntegracaoMensagemDTO<IntegracaoDeUsuarioDTO> item in falhaDeIntegracao)
            {
                Logar("Registro:" + item.RegistroIntegracao.ToJson());
                Logar("Mensagem:" + item.Mensagem);
                Logar("");
            }
            Logar("");
        }

        private void InformarFalhasAoCarregarOsRegistros(IEnumerable<Tuple<int, List<string>, Exception>> falhaAoCarregarRegistros)
        {
            Logar("Falhas ao carregar o registro: " + falhaAoCarregarRegistros.Count());
            foreach (Tuple<int, List<string>, Exception> item in falhaAoCarregarRegistros)
            {
                Logar("Linha do Registro:" + item.Item1.ToJson());
                Logar("Registro:" + item.Item2.ToJson());
                Logar("Exception:" + item.Item3.Message);
                Logar("");
            }
        }

        /// <summary>
        /// Each item is cast to IntegracaoDeUsuarioDTO, so any other BaseDTO in the list throws an
        /// InvalidCastException.
        /// </summary>
        private void InformarUsuariosIntegrados(IEnumerable<BaseDTO> integracaoDeUsuariosIntegrados)
        {
            Logar("Informando " + integracaoDeUsuariosIntegrados.Count() + " usuários integrados com sucesso.", true);
            foreach (IntegracaoDeUsuarioDTO item in integracaoDeUsuariosIntegrados)
            {
                Logar("LoginUsuario: " + item.Login + "; NumeroRegistro: " + item.Register, true);
            }
            Logar("", true);
            Logar("", true);
        }

        private void EnviarOArquivoDeRetornoDaIntegracao(byte[] arquivo, byte[] arquivoLog)
        {
            //Colocar o arquivo com o feedback no blob.
            var planilhaUsuario = new MontarPlanilhaUsuario(Configuracoes.RobotUsuariosConfiguration);
            byte[] retornoDaIntegracao = planilhaUsuario.ArquivoDeRetornoDaIntegracao(arquivo);

            // Only the log is compressed; the feedback sheet is uploaded as built.
            var arquivoDeLogCompactado = Compactar(arquivoLog);
            // The log upload does not depend on this result, but deleting the local log does.
            byte[] mensagemResultado = DominiosDAO.UploadBlob(planilhaUsuario.RetornoDaIntegracao.Name, Configuracoes.CloudStorageContainerNames.Usuario, retornoDaIntegracao);

            var mensagemResultadoDoLog = DominiosDAO.UploadBlob(Configuracoes.LogConfiguration.LogFileName, Configuracoes.CloudStorageContainerNames.LogUsuario, arquivoDeLogCompactado);

            if (mensagemResultado != null)
            {
                Logar("Feedback da integração enviada com sucesso!");

                Logar("Feedback da integração: " + (mensagemResultado?.ToString() ?? @"Sem retorno do armazenamento."), fecharLog: true);
                Logar("Representação em órdem alfabética das colunas: " + string.Join(Environment.NewLine, planilhaUsuario.PlanilhaMapa.Select(x => x.Key.ToString() + " - " + x.Value.Propriedade?.Name + " REQUERIDO:" + x.Value.Atributo?.Requerido?.ToString() + " TipoDado:" + x.Value.Atributo?.TipoDado?.ToString() + " PossuiRelacao:" + x.Value.Atributo?.PossuiRelacao.ToString()).OrderBy(x => x)));
                Logar("Origem da Planilha: " + planilhaUsuario.OrigemDaPlanilha.ToString());
                Logar("Retorno do Upload da Planilha: " + (mensagemResultado?.ToString() ?? "Sem retorno."));
                Logar("Retorno do Uplo)Planilha de Retorno do Blob?.ad de: " + (mensagemResultado?.ToString() ?? "Sem retorno."));

                var caminhoDoDiretorioDeLog = Configuracoes.LogConfiguration.LogDirectory;
                // The local log is deleted only after the feedback sheet has uploaded; on failure
                // it stays on disk and is read again by the next run.
                File.Delete(caminhoDoDiretorioDeLog + Configuracoes.LogConfiguration.LogFileName);
            }
            else
            {
                Logar("Feedback da integração falhou. Não foi possível fazer o upload da planilha de retorno.", fecharLog: true);
            }
        }
    }
}
