namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries only the online course id; it lists no user ids.
    /// </summary>
    public class UsuariosAdicionadosACursoOnlineInscricaoAutomatica
    {
        public int IdCursoOnline { get; set; }
    }
}
