/*
 * Declares one operation, Criptografar, that takes a string and returns a string.
 */
namespace br.ixvanor.produto.core.dominio.Core.Infra
{
    public interface ICriptografia
    {
        string Criptografar(string texto);
    }
}
