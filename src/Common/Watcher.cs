/*
 * Runs a delegate and passes any exception to an optional handler, rethrowing it with its stack
 * trace intact only when rethrow is true.
 */
using System;

namespace br.ixvanor.produto.mensagens.consumidor.Common
{
  public class Watcher
  {
    public static void Run(Action action, Action<Exception> errorHandle, bool rethrow = false)
    {
      try
      {
        action?.Invoke();
      }
      catch (Exception ex)
      {
        errorHandle?.Invoke(ex);
        if (rethrow)
          throw;
      }
    }

    public static T Run<T>(Func<T> action, Action<Exception> errorHandle, bool rethrow = false)
    {
      // When the call throws and rethrow is false, this default is returned (0 for int, null for
      // classes).
      T result = default(T);
      try
      {
        result = action();
      }
      catch (Exception ex)
      {
        errorHandle?.Invoke(ex);
        if (rethrow)
          throw;
      }
      return result;
    }
  }
}
