using System;

namespace br.ixvanor.produto.core.dominio.Core.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The member's StringValue text, or its name when it has none.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            var campo = value.GetType().GetField(value.ToString());
            var atributo = campo == null ? null : (StringValueAttribute)Attribute.GetCustomAttribute(campo, typeof(StringValueAttribute));
            return atributo == null ? value.ToString() : atributo.Value;
        }
    }
}
