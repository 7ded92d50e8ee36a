using System;

namespace br.ixvanor.produto.core.infra.Extensions
{
    /// <summary>
    /// Builds a pipeline of steps, each taking the result of the one before.
    /// </summary>
    public static class Combinators
    {
        public static Func<T1, T2> Compose<T1, T2>(Func<T1, T2> f)
        {
            return f;
        }

        public static Func<T1, T3> Compose<T1, T2, T3>(this Func<T1, T2> f, Func<T2, T3> g)
        {
            return x => g(f(x));
        }
    }
}
