namespace br.ixvanor.produto.core.dominio.Core.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNotEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Trim that leaves null as null.
        /// </summary>
        public static string SafeTrim(this string value)
        {
            return value?.Trim();
        }
    }
}
