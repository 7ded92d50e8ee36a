using System;
using System.Linq;

namespace br.ixvanor.produto.core.infra.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// The attribute of type T on the instance's class, or null when it has none.
        /// </summary>
        public static T GetAttribute<T>(this object instance) where T : Attribute
        {
            return instance.GetType().GetCustomAttributes(typeof(T), true).OfType<T>().FirstOrDefault();
        }
    }
}
