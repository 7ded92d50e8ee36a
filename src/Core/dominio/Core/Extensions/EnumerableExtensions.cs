/*
 * Helpers that run an action on each item of a sequence, optionally with a running index.
 */
using System;
using System.Collections.Generic;

namespace br.ixvanor.produto.core.dominio.Core.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Calls the action for each item with its index, counted from startIndex.
        /// </summary>
        public static void EachWithIndex<T>(this IEnumerable<T> items, Action<T, int> action, int startIndex)
        {
            var index = startIndex;
            foreach (var item in items)
            {
                // The post-increment passes the current index, then raises it: startIndex 1 with
                // items a, b calls (a, 1) then (b, 2).
                action(item, index++);
            }
        }

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            items.Each(action);
        }
    }
}
