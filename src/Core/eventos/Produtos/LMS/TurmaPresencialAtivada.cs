namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Inherits the in-person course and class ids; only the type differs.
    /// </summary>
    public class TurmaPresencialAtivada : TurmaPresencialEvento
    {
    }
}
