/*
 * GetStringValue gives "TrocaDeSenha" for TrocarSenha, and the member name for the others.
 */
using br.ixvanor.produto.core.dominio.Core.Extensions;

namespace br.ixvanor.produto.core.dominio.Core.ObjetosValor
{
    public enum UsuarioStatus
    {
        Ativo,
        Demitido,
        [StringValue("TrocaDeSenha")]
        TrocarSenha
    }
}
