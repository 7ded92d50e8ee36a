namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries only the id of the trail that was changed.
    /// </summary>
    public class TrilhaAlterada
    {
        public int IdTrilha { get; set; }
    }
}
