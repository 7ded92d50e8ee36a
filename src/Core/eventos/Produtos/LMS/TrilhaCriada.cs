namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries only the id of the trail that was created.
    /// </summary>
    public class TrilhaCriada
    {
        public int IdTrilha { get; set; }
    }
}
