/*
 * Pairs one result value with a success flag. The setters are protected, so callers use Create,
 * which assumes success unless told otherwise.
 */
namespace br.ixvanor.produto.mensagens.consumidor.Common
{
    public class OperationResult<T>
    {
        public bool Success { get; protected set; }
        public T Data { get; protected set; }

        public static OperationResult<T> Create(T data, bool success = true)
        {
            return new OperationResult<T>
            {
                Data = data,
                Success = success
            };
        }
    }
}
