namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Names a created course and its course type as a number.
    /// </summary>
    public class CursoCriado
    {
        public int IdCurso { get; set; }

        public int TipoCurso { get; set; }
    }
}
