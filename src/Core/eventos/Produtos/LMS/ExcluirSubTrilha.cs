namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries only the id of the subtrail to be deleted.
    /// </summary>
    public class ExcluirSubTrilha
    {
        public int IdSubTrilha { get; set; }
    }
}
