using System;

namespace br.ixvanor.produto.core.dominio.Core.Extensions
{
    /// <summary>
    /// The text under which an enum member is stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
