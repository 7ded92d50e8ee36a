namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Names the trail to clone and the user it is cloned for.
    /// </summary>
    public class ClonarTrilhaIndividual
    {
        public int IdTrilha { get; set; }

        public int IdUsuario { get; set; }
    }
}
