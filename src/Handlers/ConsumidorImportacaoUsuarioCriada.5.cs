using System;
using System.Data;
using System.Linq;
using System.Diagnostics;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Dao;
using br.ixvanor.produto.mensagens.consumidor.Resources;
using br.ixvanor.produto.core.dominio.Core.Interfaces;
using Rebus.Bus;
using br.ixvanor.produto.core.dominio.Core.Extensions;
using br.ixvanor.produto.mensagens.consumidor.Common.Extensions;
using br.ixvanor.produto.mensagens.consumidor.Servicos.ImportacaoExportacao;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioCriada : HandleMessageBase<ImportacaoUsuarioCriada>
    {
        /// <summary>
        /// Inserts the rows that have no error yet into the temporary import table under import id
        /// idImportacao, and returns the same operation object with any failed rows marked.
        /// </summary>
        private OperationListResult<ExcelDataRow> LoadSpreeadSheetData(
            int idImportacao, 
            OperationListResult<ExcelDataRow> operation)
        {
            // Dates in the sheet are parsed as day first with no leading zeros needed, so
            // "5/3/1990" is read as 5 March 1990.
            _log.Debug($"[DEBUG] Executando '{nameof(LoadSpreeadSheetData)}'.");
            // When an earlier step failed, nothing is written and the operation is passed on as it
            // came in, so its errors reach the import report.
            if (!operation.Success)
            {
                _log.Debug($"[DEBUG] Cancelada carga de dados.");
                return operation;
            }

            _log.Debug($"[DEBUG] Inserindo dados na tabela temporaria.");
            // All inserts share one ReadCommitted transaction, so the temporary rows only become
            // visible together at the commit below.
            using (var transaction = _dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted)) {
                // Rows are read as dynamic so each spreadsheet column is reached by name. A row
                // already marked with an error is skipped, which keeps validation failures out of
                // the table.
                operation.Items.Cast<dynamic>().Where(c => !c.HasError).Each(row =>
                {
                    // A failing row is caught here, so one bad row does not stop the others, and
                    // the transaction is still committed with the rows that did succeed.
                    try {
                        _dbContext.Execute(SqlInserirDadosImportacao, new {
                            Id = idImportacao,
                            IdLinha = ((ExcelDataRow)row).RowIndex,
                            NomeCompleto = Convert.ToString((object)row.NomeCompleto.Texto).SafeTrim(),
                            NomeCivilCompleto = Convert.ToString((object)row.NomeCivilCompleto.Texto).SafeTrim(),
                            Login = Convert.ToString((object)row.Login.Texto).SafeTrim(),
                            DataNascimento = Convert.ToString((object)row.DataNascimento.Texto).ToDateTime("d/M/yyyy"),
                            Sexo = Convert.ToString((object)row.Sexo.Texto).SafeTrim(),
                            TipoDocumento = ObterTipoDocumento(Convert.ToString((object)row.TipoDocumento.Texto).SafeTrim()),
                            Documento = TrataCpf(Convert.ToString((object)row.Documento.Texto).SafeTrim(), ObterTipoDocumento(Convert.ToString((object)row.TipoDocumento.Texto).SafeTrim())),
                            Email = Convert.ToString((object)row.Email.Texto).SafeTrim(),
                            Pais = Convert.ToString((object)row.Pais.Texto).SafeTrim(),
                            Idioma = Convert.ToString((object)row.Idioma.Texto).SafeTrim(),
                            Perfil = Convert.ToString((object)row.Perfil.Texto).SafeTrim(),
                            Status = CorrigeStatus(row.Status.Texto),
                            Matricula = Convert.ToString((object)row.Matricula.Texto).SafeTrim(),
                            Empresa = Convert.ToString((object)row.Empresa.Texto).SafeTrim(),
                            CodigoClienteEmpresa = Convert.ToString((object)row.CodigoClienteEmpresa.Texto).SafeTrim(),
                            Cargo = Convert.ToString((object)row.Cargo.Texto).SafeTrim(),
                            CodigoClienteCargo = Convert.ToString((object)row.CodigoClienteCargo.Texto).SafeTrim(),
                            CargoNivel = Convert.ToString((object)row.CargoNivel.Texto).SafeTrim(),
                            CodigoClienteCargoNivel = Convert.ToString((object)row.CodigoClienteCargoNivel.Texto).SafeTrim(),
                            Departamento = Convert.ToString((object)row.Departamento.Texto).SafeTrim(),
                            CodigoClienteDepartamento = Convert.ToString((object)row.CodigoClienteDepartamento.Texto).SafeTrim(),
                            Unidade = Convert.ToString((object)row.Unidade.Texto).SafeTrim(),
                            CodigoClienteUnidade = Convert.ToString((object)row.CodigoClienteUnidade.Texto).SafeTrim(),
                            TipoDocumentoLider = !string.IsNullOrEmpty(row.DocumentoLider.Texto) ? Convert.ToString((object)row.TipoDocumentoLider.Texto).SafeTrim() : null,
                            DocumentoLider = TrataCpf(Convert.ToString((object)row.DocumentoLider.Texto).SafeTrim(), ObterTipoDocumento(Convert.ToString((object)row.TipoDocumentoLider.Texto).SafeTrim())),
                            DataAdmissao = Convert.ToString((object)row.DataAdmissao.Texto).ToDateTime("d/M/yyyy"),
                            DataDemissao = Convert.ToString((object)row.DataDemissao.Texto).ToDateTime("d/M/yyyy"),
                            EhPeriodoDeExperiencia = Convert.ToString((object)row.EhPeriodoDeExperiencia.Texto).SafeTrim(),
                            DataVencimentoExperiencia = Convert.ToString((object)row.DataVencimentoExperiencia.Texto).ToDateTime("d/M/yyyy"),
                            DataInicioAcessoAoPerfilConsultor = !string.IsNullOrEmpty(row.PeriodoDeAcessoConsultorDataInicial.Texto) ? Convert.ToString((object)row.PeriodoDeAcessoConsultorDataInicial.Texto).ToDateTime("d/M/yyyy") : (DateTime?)null,
                            DataFimAcessoAoPerfilConsultor = !string.IsNullOrEmpty(row.PeriodoDeAcessoConsultorDataFinal.Texto) ? Convert.ToString((object)row.PeriodoDeAcessoConsultorDataFinal.Texto).ToDateTime("d/M/yyyy") : (DateTime?)null,
                            CentroCusto = Convert.ToString((object)row.CentroCusto.Texto).SafeTrim(),
                            CodigoClienteCentroCusto = Convert.ToString((object)row.CodigoClienteCentroCusto.Texto).SafeTrim(),
                        }, transaction, true);
                    } catch (Exception ex) {
                        // The exception message is stored on the row itself, which is how the
                        // import reports which lines failed and why.
                        _log.Error("Erro na inserção de dados temporarios", ex);
                        ((ExcelDataRow)row).SetError(ex.Message);
                    }
                });

                // Without this commit the inserts are not kept, since the transaction is disposed
                // at the end of the using block.
                transaction.Commit();
            }
            _log.Debug($"[DEBUG] Inseridos dados na tabela temporaria.");

            return operation;
        }
    }
}
