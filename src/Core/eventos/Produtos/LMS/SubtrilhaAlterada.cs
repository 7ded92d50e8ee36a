namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries only the id of the subtrail that was changed.
    /// </summary>
    public class SubtrilhaAlterada
    {
        public int IdSubtrilha { get; set; }
    }
}
