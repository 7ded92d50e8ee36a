namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries only the id of the subtrail that was created.
    /// </summary>
    public class SubtrilhaCriada
    {
        public int IdSubtrilha { get; set; }
    }
}
