/*
 * Bundles the items of a list operation with a success flag and an error log path. The setters are
 * protected, so outside callers fill them through Create, which defaults to success and an empty
 * path.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.mensagens.consumidor.Common
{
    public class OperationListResult<T>
    {
        public bool Success { get; protected set; }
        public string ErrorLogPath { get; protected set; }
        public IList<T> Items { get; protected set; }

        public static OperationListResult<T> Create(IList<T> items, bool success = true, string errorLogPath = "")
        {
            return new OperationListResult<T>
            {
                Items = items,
                Success = success,
                ErrorLogPath = errorLogPath
            };
        }
    }
}
