namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries only the id of the trail whose subtrails were changed.
    /// </summary>
    public class SubtrilhasDaTrilhaAlteradas
    {
        public int IdTrilha { get; set; }
    }
}
