/*
 * Wraps one worksheet row as a dynamic object. Each constructor copies the displayed text of every
 * listed column into a case-insensitive dictionary, and TryGetMember lets callers read those
 * values as properties named after the columns. The second constructor can store, per cell, the
 * text together with whether the cell holds a formula. SetError attaches a validation message to
 * the row, and HasError is derived from it.
 */
using br.ixvanor.produto.core.dominio.Core.Extensions;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace br.ixvanor.produto.mensagens.consumidor.Common
{
    public class ExcelDataRow : DynamicObject
    {
        public int RowIndex { get; protected set; }
        public string ErrorMessage { get; protected set; }
        public bool HasError => ErrorMessage.IsNotEmpty();

        /// <summary>
        /// Keys are column names compared case-insensitively, so a repeated name, or two names
        /// differing only in case, makes Add throw ArgumentException.
        /// </summary>
        private readonly IDictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
        
        public ExcelDataRow(int rowIndex, string[] columns, ExcelRange cells)
        {
            RowIndex = rowIndex;

            // Cells are read at worksheet row rowIndex and column cellIndex. The trailing 1 passed
            // to EachWithIndex pairs with EPPlus's 1-based cell coordinates.
            columns
                .EachWithIndex((column, cellIndex) =>
                {
                    dictionary.Add(column, cells[rowIndex, cellIndex].Text);
                }, 1);
        }

        public ExcelDataRow(int rowIndex, string[] columns, ExcelRange cells, bool incluirFormula)
        {
            RowIndex = rowIndex;

            columns
                .EachWithIndex((column, cellIndex) =>
                {
                    object value;

                    if (!incluirFormula)
                    {
                        value = cells[rowIndex, cellIndex].Text;
                    }
                    else
                    {
                        // With formulas included, each value is an anonymous object carrying Valor
                        // (the shown text) and TemFormula.
                        value = new
                        {
                            Valor = cells[rowIndex, cellIndex].Text,
                            TemFormula = VerificaSeColunaTemFormula(cells[rowIndex, cellIndex].Formula)
                        };
                    }
                    dictionary.Add(column, value);
                }, 1);
        }

        /// <summary>
        /// The dictionary's comparer already ignores case, so row.Nome and row.NOME find the same
        /// column. An unknown name returns false, and the dynamic access then fails at runtime.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            string name = binder.Name.ToLowerInvariant();
            return dictionary.TryGetValue(name, out result);
        }

        public void SetError(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// True for any non-empty formula text such as "SUM(A1:A3)"; a null or empty formula gives
        /// false.
        /// </summary>
        private bool VerificaSeColunaTemFormula(string formula)
        {
            return !string.IsNullOrEmpty(formula);
        }
    }
}
