using System.Text.RegularExpressions;

namespace br.ixvanor.produto.core.dominio.Core.ObjetosValor
{
    public static class Email
    {
        private static readonly Regex Formato = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$", RegexOptions.Compiled);

        /// <summary>
        /// True for one local part, one "@" and a domain with at least one dot, with no spaces.
        /// </summary>
        public static bool EUmEmailValido(string email)
        {
            return email != null && Formato.IsMatch(email);
        }
    }
}
