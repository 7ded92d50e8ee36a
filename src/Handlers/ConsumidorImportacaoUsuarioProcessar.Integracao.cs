/*
 * Sends user records to an integration endpoint in fixed-size batches and merges the replies to
 * each batch into one result. IntegrarDados stores a fresh result in the shared
 * _resultadosDaIntegracao field and fills it from IntegrarDadosUsuarios. That method first puts
 * the users in leader-before-led order through OrdenarUsuarios and its recursive helper
 * ObterUsuariosLiderados, then slices that order into batches for IntegrarUsuarioWebApi.
 * OrganizarRetornoIntegracaoWebApi folds the batch replies into one reply, so the caller sees a
 * single set of created, changed and failed records.
 */
using br.ixvanor.produto.core.dominio.Core.DTO.Integracao;
using br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario;
using IxvaNor.Produto.WebApi.Models.IntegrarUsuario;
using br.ixvanor.produto.core.dominio.Core.ObjetosValor;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioProcessar : HandleMessageBase<ImportacaoUsuarioProcessar>
    {
        public ResultadosDaIntegracao IntegrarDados(IEnumerable<IntegrarUsuarioViewModel> dados, dynamic import)
        {
            this._log.Debug("Método IntegrarDados a executar");
            try
            {
                // A new result object replaces whatever the field held before, so a result from an
                // earlier call is not reused here.
                this._resultadosDaIntegracao = new ResultadosDaIntegracao();
                this._resultadosDaIntegracao.ResultadoIntegracaoUsuarios = this.IntegrarDadosUsuarios(dados, import);
                this._log.Debug("Método IntegrarDados concluído");
                return this._resultadosDaIntegracao;
            }
            catch (Exception e)
            {
                this._log.Error(string.Format("Método IntegrarDados gerou exception: {0}, InnerException: {1}", e.Message, e.InnerException?.Message));
                // The rethrown exception keeps only the message text; the original type and the
                // inner message survive only in the log line above.
                throw new Exception(e.Message);
            }
        }
        
        private ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO> IntegrarDadosUsuarios(IEnumerable<IntegrarUsuarioViewModel> dados, dynamic import)
        {
            this._log.Debug("Método IntegrarDadosUsuarios a executar");
            IEnumerable<IntegrarUsuarioViewModel> usuariosOrdenados = this.OrdenarUsuarios(dados);

            // The batch size is read from the application settings on every call. A missing key
            // gives null, so ToString throws; a non-numeric value makes Convert.ToInt32 throw
            // inside the loop.
            var quantidadeRegistrosEnvio = ConfigurationManager.AppSettings["QuantidadeDeRegistrosPorEnvio"].ToString();

            List<IntegrarUsuarioViewModel> usuariosEnviados = new List<IntegrarUsuarioViewModel>();
            List<ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO>> usuarioDaIntegracaoDtoList = new List<ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO>>();
            // Each pass sends the next slice of the ordered list, skipping as many users as were
            // already sent. For example, 250 users with a batch size of 100 go out as 100, 100 and
            // 50 in three calls. With no users the loop does not run, and the merged result is
            // built from an empty list.
            while (usuariosOrdenados.Count() > usuariosEnviados.Count)
            {
                this._log.Debug("While do método IntegrarDadosUsuarios");
                ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO> usuarioDaIntegracaoDto = new ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO>();
                IEnumerable<IntegrarUsuarioViewModel> lote = usuariosOrdenados.Skip(usuariosEnviados.Count).Take(Convert.ToInt32(quantidadeRegistrosEnvio));
                IntegracaoUsuariosViewModel model = new IntegracaoUsuariosViewModel();
                model.Dados = lote;
                // Each batch is stamped with the local time at which it is built, as digits from
                // year to second.
                model.Timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                this._log.Debug("Chamada do método IntegrarUsuariosWebApi");
                usuarioDaIntegracaoDto = this.IntegrarUsuarioWebApi(model, import);
                usuarioDaIntegracaoDtoList.Add(usuarioDaIntegracaoDto);
                // The count of sent users drives both the Skip offset and the loop condition, so
                // it has to grow after every call.
                usuariosEnviados.AddRange(lote);
            }
            return this.OrganizarRetornoIntegracaoWebApi(usuarioDaIntegracaoDtoList);
        }

        private ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO> OrganizarRetornoIntegracaoWebApi(IEnumerable<ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO>> listaRetorno)
        {
            try
            {
                var retornoIntegracao = new ResultadoDaIntegracaoDTO<IntegracaoDeUsuarioDTO>();
                // There is one entry per batch, and a batch without an ErroGeral contributes null.
                var erros = from x in listaRetorno
                            select x.ErroGeral?.MensagemDeErro;
                var registroCadastrado = from x in listaRetorno
                                         from y in x.RegistrosCadastrados
                                         select y;
                var registroAlterado = from x in listaRetorno
                                       from y in x.RegistrosAlterados
                                       select y;
                var registroComErro = from x in listaRetorno
                                      from y in x.RegistrosComErro
                                      select y;
                var errogeral = new ErroNaIntegracaoDTO();

                // string.Join writes null entries as empty text. Batch errors "A", none and "B"
                // give "A; ; B", and three batches with no errors still give "; ; ".
                errogeral.MensagemDeErro = string.Join("; ", erros);

                retornoIntegracao.ErroGeral = errogeral;
                // Records are appended in batch order, which keeps the order in which the users
                // were sent.
                retornoIntegracao.RegistrosCadastrados.AddRange(registroCadastrado);
                retornoIntegracao.RegistrosAlterados.AddRange(registroAlterado);
                retornoIntegracao.RegistrosComErro.AddRange(registroComErro);

                return retornoIntegracao;
            }
            catch (Exception)
            {
                // The catch only rethrows, so exceptions pass through with their original stack.
                throw;
            }
        }

        /// <summary>
        /// The output order is: users with no usable leader first, then users whose leader is not
        /// in the input, then users led by those, level by level. A leader in the input is
        /// therefore always sent before the users it leads. Users whose leaders form a cycle, and
        /// the users under them, reach none of these groups and go last, in input order.
        /// </summary>
        private IEnumerable<IntegrarUsuarioViewModel> OrdenarUsuarios(IEnumerable<IntegrarUsuarioViewModel> registrosNumerados)
        {
            this._log.Debug("Método OrdenarUsuarios a executar");
            List<IntegrarUsuarioViewModel> usuariosOrdenados = new List<IntegrarUsuarioViewModel>();
            // A leader is unusable when the leader, its document or the document number is missing
            // or blank, or when the document type is not a defined DocumentoTipo value.
            IEnumerable<IntegrarUsuarioViewModel> usuariosSemLider = registrosNumerados.Where(x => x.Lider == null || x.Lider.Documento == null || string.IsNullOrWhiteSpace(x.Lider.Documento.Numero) ||
            !Enum.IsDefined(typeof(DocumentoTipo), x.Lider.Documento.Tipo));
            usuariosOrdenados.AddRange(usuariosSemLider);
            // A leader is outside the input when no input user that has a document matches both
            // its number and its type. A match on number alone is not enough.
            IEnumerable<IntegrarUsuarioViewModel> usuariosComLiderDeFora = registrosNumerados.Where(x => x.Lider != null && x.Lider.Documento != null && !string.IsNullOrWhiteSpace(x.Lider.Documento.Numero) && Enum.IsDefined(typeof(DocumentoTipo), x.Lider.Documento.Tipo) && registrosNumerados.Where(y => y.Documento != null).All(y => y.Documento.Numero != x.Lider.Documento.Numero || y.Documento.Tipo != x.Lider.Documento.Tipo));
            usuariosOrdenados.AddRange(usuariosComLiderDeFora);
            // The first two groups together form the first level of leaders for the recursive
            // search.
            usuariosOrdenados.AddRange(this.ObterUsuariosLiderados(registrosNumerados, usuariosOrdenados));
            // Except adds every user not yet placed, such as those in leader cycles. It also drops
            // repeats among them, as judged by the view model's equality.
            usuariosOrdenados.AddRange(registrosNumerados.Except(usuariosOrdenados).ToList());
            this._log.Debug("Método OrdenarUsuarios executado");
            return usuariosOrdenados;
        }

        /// <summary>
        /// Finds the users whose usable leader matches a user in lideres by number and type, then
        /// recurses with that level as the new leaders until a level comes back empty. Each level
        /// scans the whole input. Example: A has no leader, B is led by A and C is led by B.
        /// Starting from {A}, the levels are {B}, then {C}, then an empty level that stops the
        /// recursion, giving B, C.
        /// </summary>
        private IEnumerable<IntegrarUsuarioViewModel> ObterUsuariosLiderados(IEnumerable<IntegrarUsuarioViewModel> registrosNumerados, IEnumerable<IntegrarUsuarioViewModel> lideres)
        {
            List<IntegrarUsuarioViewModel> liderados = new List<IntegrarUsuarioViewModel>();
            List<IntegrarUsuarioViewModel> lideradosDoNivel = registrosNumerados.Where(x => x.Lider != null && x.Lider.Documento != null && !string.IsNullOrWhiteSpace(x.Lider.Documento.Numero) && Enum.IsDefined(typeof(DocumentoTipo), x.Lider.Documento.Tipo) && lideres.Where(y => y.Documento != null).Any(y => y.Documento.Numero == x.Lider.Documento.Numero && y.Documento.Tipo == x.Lider.Documento.Tipo)).ToList();
            liderados.AddRange(lideradosDoNivel);
            if (lideradosDoNivel.Any())
            {
                IEnumerable<IntegrarUsuarioViewModel> lideradosDosNiveisSeguintes = this.ObterUsuariosLiderados(registrosNumerados, lideradosDoNivel);
                liderados.AddRange(lideradosDosNiveisSeguintes);
            }
            return liderados;
        }
    }
}
