/*
 * Refers to an access group by its name, not by an identifier.
 */
namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario
{
    public class IntegracaoDeUsuarioGrupoAcessoUsuarioDTO
    {
        public string Nome { get; set; }
    }
}
