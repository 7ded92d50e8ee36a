/*
 * Names a profile removed from an audience, with the exclusion rule text.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class RegraPublicoPerfilRemovido
    {
        public string RegraExclusao { get; set; }

        public string Perfil { get; set; }

        public int IdPublico { get; set; }
    }
}
