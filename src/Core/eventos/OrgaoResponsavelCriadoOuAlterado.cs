/*
 * Carries only the id of the responsible body created or changed.
 */
namespace br.ixvanor.produto.core.eventos
{
    public class OrgaoResponsavelCriadoOuAlterado
    {
        public int IdOrgaoResponsavel { get; set; }
    }
}
