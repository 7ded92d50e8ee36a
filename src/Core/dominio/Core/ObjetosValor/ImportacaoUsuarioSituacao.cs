/*
 * Four end states of a user import, from Erro to Finalizado.
 */
namespace br.ixvanor.produto.core.dominio.Core.ObjetosValor
{
    public enum ImportacaoUsuarioSituacao
    {
        Erro,
        Erro_Inesperado,
        ErroNaIntegracao,
        Finalizado
    }
}
