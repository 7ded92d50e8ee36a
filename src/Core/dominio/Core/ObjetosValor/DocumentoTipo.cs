/*
 * Kinds of identity document; Cpf is zero, so it is the default.
 */
namespace br.ixvanor.produto.core.dominio.Core.ObjetosValor
{
    public enum DocumentoTipo
    {
        Cpf,
        Rg,
        Passaporte,
        Outro
    }
}
