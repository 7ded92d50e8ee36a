/*
 * Three import kinds: Completa, Simples and ImportacaoUsuario; Completa is the default.
 */
namespace br.ixvanor.produto.core.dominio.Core.ObjetosValor
{
    public enum ImportacaoUsuarioTipo
    {
        Completa,
        Simples,
        ImportacaoUsuario
    }
}
