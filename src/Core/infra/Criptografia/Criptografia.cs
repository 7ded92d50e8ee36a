/*
 * Gives a fixed-length digest that cannot be turned back into the text. A null text is hashed as
 * the empty string. Each of the 32 hash bytes becomes two lowercase hex digits, so every result is
 * 64 characters long.
 */
using System.Security.Cryptography;
using System.Text;
using br.ixvanor.produto.core.dominio.Core.Infra;

namespace br.ixvanor.produto.core.infra.Criptografia
{
    /// <summary>
    /// One-way: the text becomes the hexadecimal SHA-256 hash of its UTF-8 bytes.
    /// </summary>
    public class Criptografia : ICriptografia
    {
        public string Criptografar(string texto)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(texto ?? string.Empty));
                var resultado = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    resultado.Append(b.ToString("x2"));
                }
                return resultado.ToString();
            }
        }
    }
}
