namespace br.ixvanor.produto.core.dominio.Core.Extensions
{
    public static class ValueExtensions
    {
        /// <summary>
        /// True for null and for a value whose text is empty.
        /// </summary>
        public static bool IsNullOrEmpty(this object value)
        {
            return string.IsNullOrEmpty(value?.ToString());
        }

        public static bool IsNotNullOrEmpty(this object value)
        {
            return !value.IsNullOrEmpty();
        }
    }
}
