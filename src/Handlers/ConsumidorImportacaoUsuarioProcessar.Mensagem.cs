/*
 * Imports users from a stored import job named by the incoming message. It reads the job row by
 * the message Id, loads every data row of that job and maps each one into an
 * IntegrarUsuarioViewModel: documents, dates as yyyy-MM-dd text, password by the job's rule, and
 * company, role, department, unit, cost-centre and leader details. Only after all rows are mapped
 * does a chain of composed steps run inside Watcher.Run: integration, InscreverUsuariosTrilha, the
 * consolidated routines, the error log, Finish, and the department-file and translation-table
 * updates. If the chain throws, an unexpected-error log for the job is passed to Finish and the
 * exception is logged.
 */
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using br.ixvanor.produto.core.infra.Extensions;
using br.ixvanor.produto.core.eventos;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioProcessar : HandleMessageBase<ImportacaoUsuarioProcessar>
    {
        protected override void Process(ImportacaoUsuarioProcessar message)
        {
            _log.Debug(string.Format("[DEBUG] Mensagem ({0}) para processar importacao de usuários foi recebida.", message.Id));
            // The whole list is built before any integration starts, so a mapping failure on any
            // row stops the import before anything is sent.
            var usuarios = new List<IntegrarUsuarioViewModel>();

            _log.Debug(string.Format("[DEBUG] Buscando informacoes da Mensagem ({0})...", message.Id));
            // First() throws when no job matches the message Id, and that happens outside
            // Watcher.Run, so the error callback below never sees it.
            var import = _dbContext.Query<dynamic>(SqlSelecionarImportacao, new { Id = message.Id }).First();        
            // The data rows are keyed by the job's own Id from the first query, not by the message
            // Id.
            var dados = _dbContext.Query<dynamic>(SqlListarImportacaoUsuarioDados, new { Id = import.Id }).ToList();

            foreach (var item in dados)
            {
                var usuario = new IntegrarUsuarioViewModel();

                usuario.Documento = new IntegrarUsuarioDocumentoViewModel
                {
                    Numero = item.Documento,
                    Tipo = ObterTipoDocumento(Convert.ToString(item.TipoDocumento))
                };

                usuario.Nome = item.NomeCompleto;
                usuario.NomeCivil = item.NomeCivilCompleto;
                usuario.Login = item.Login;

                // A null value becomes an empty string and the date stays unset. Any other value
                // is cast to DateTime, which throws at runtime if the column holds some other
                // type.
                if (!string.IsNullOrEmpty((item.DataNascimento ?? string.Empty).ToString()))
                {
                    usuario.DataDeNascimento = ((DateTime)(item.DataNascimento)).ToString("yyyy-MM-dd");
                }

                usuario.Sexo = ObterSexo(Convert.ToString(item.Sexo));
                usuario.Email = item.Email;

                // The password rule applies to every row of the import. "SenhaPadrao" gives
                // everyone the import's temporary password, "NumeroDocumento" uses each user's
                // document number, and any other value leaves Senha null.
                switch ((string)import.RegraSenha)
                {
                    case "SenhaPadrao":
                        usuario.Senha = import.SenhaTemporaria;
                        break;
                    case "NumeroDocumento":
                        // This reads the number assigned to Documento above, so the document must
                        // be filled in before this switch runs.
                        usuario.Senha = usuario.Documento.Numero;
                        break;
                    default:
                        usuario.Senha = null;
                        break;
                }

                usuario.CodigoIsoDoPais = ObterCodigoIsoDoPaisPelaTraducao(item.Pais);
                usuario.SiglaDoIdioma = item.Idioma;
                usuario.Perfil = ObterPerfil(Convert.ToString(item.Perfil));
                usuario.Status = item.Status;
                usuario.Matricula = item.Matricula;
                usuario.Empresa = new IntegrarUsuarioEmpresaViewModel { IdentificadorDoCliente = item.CodigoClienteEmpresa, Nome = item.Empresa };
                usuario.Cargo = new IntegrarUsuarioCargoViewModel
                {
                    IdentificadorDoCliente = item.CodigoClienteCargo,
                    Nome = item.Cargo,
                    NivelDoCargo = new IntegrarUsuarioNivelDoCargoViewModel
                    {
                        IdentificadorDoCliente = item.CodigoClienteCargoNivel,
                        Nome = item.CargoNivel
                    }
                };

                // The department tree result is cast to the view model, which throws if
                // ObterArvoreDepartamento returns some other type.
                usuario.Departamento = (IntegrarUsuarioDepartamentoViewModel)ObterArvoreDepartamento(item.Departamento, item.CodigoClienteDepartamento);

                usuario.Unidade = new IntegrarUsuarioUnidadeViewModel
                {
                    IdentificadorDoCliente = item.CodigoClienteUnidade,
                    Nome = item.Unidade
                };

                // The cost centre is only attached when its client code is non-empty; a null or
                // empty code leaves CentroCusto at its default.
                if ((string)(item.CodigoClienteCentroCusto ?? string.Empty) != string.Empty)
                {
                    usuario.CentroCusto = new IntegrarUsuarioCentroCustoViewModel
                    {
                        IdentificadorDoCliente = item.CodigoClienteCentroCusto,
                        Nome = item.CentroCusto
                    };
                }

                // A leader object is always attached, even when the row has no leader document.
                usuario.Lider = new IntegrarUsuarioLiderViewModel
                {
                    Documento = new IntegrarUsuarioDocumentoViewModel
                    {
                        Numero = item.DocumentoLider,
                        Tipo = ObterTipoDocumento(Convert.ToString(item.TipoDocumentoLider))
                    }
                };
                usuario.AtualizarPerfil = false;

                // The admission date and the two consultant access-period dates follow the same
                // null check and yyyy-MM-dd formatting as the birth date.
                if (!string.IsNullOrEmpty((item.DataAdmissao ?? string.Empty).ToString()))
                    usuario.DataDeAdmissao = ((DateTime)(item.DataAdmissao)).ToString("yyyy-MM-dd");

                if (!string.IsNullOrEmpty((item.PeriodoDeAcessoConsultorDataInicial ?? string.Empty).ToString()))
                    usuario.PeriodoDeAcessoConsultorDataInicial = ((DateTime)(item.PeriodoDeAcessoConsultorDataInicial)).ToString("yyyy-MM-dd");

                if (!string.IsNullOrEmpty((item.PeriodoDeAcessoConsultorDataFinal ?? string.Empty).ToString()))
                    usuario.PeriodoDeAcessoConsultorDataFinal = ((DateTime)(item.PeriodoDeAcessoConsultorDataFinal)).ToString("yyyy-MM-dd");

                usuarios.Add(usuario);
            }

            Watcher.Run(() =>
            {
                _log.Debug(string.Format("[DEBUG] Mensagem ({0}) sendo processada...", message.Id));
                // The first step ignores its input and integrates the prepared list. Each later
                // lambda takes as its parameter the type that the step before it returns.
                var integrar = Combinators.Compose<object, ResultadosDaIntegracao>(_ => IntegrarDados(usuarios, import));
                var inscritos = Combinators.Compose<object, ResultadosDaIntegracao, dynamic>(integrar, resultado => InscreverUsuariosTrilha(resultado, import));
                var relatorio = Combinators.Compose<object, dynamic, dynamic>(inscritos, resultado => RotinasIntegracaoConsolidada(resultado));
                var log = Combinators.Compose<object, dynamic, dynamic>(relatorio, resultado => GenerateErroLog(resultado, import));
                var finalizado = Combinators.Compose<object, dynamic, dynamic>(log, resultado => Finish(resultado));
                // From here on the lambdas ignore their argument. These two steps do not read the
                // previous result and only rely on running after it.
                var administradoIda = Combinators.Compose<object, dynamic, int>(finalizado, resultado => FinishAtualizarArquivoDepartamento());
                var administradoVolta = Combinators.Compose<object, int, int>(administradoIda, resultado => AtualizarTabelasDeTraducao());
                // The empty string only starts the chain; the first step discards it.
                administradoVolta("");
                _log.Debug($"[DEBUG] Importacao processada com sucesso.");   
            },
            ex =>
            {
                // The error is logged against the job's Id and passed to Finish, so a failed run
                // still goes through the same finishing step as a successful one.
                Finish(GenerateUnexpectedErrorLog(import.Id, ex));
                _log.Error("Ops! Algo inesperado aconteceu.", ex);
            }, true);
        }
    }
}
