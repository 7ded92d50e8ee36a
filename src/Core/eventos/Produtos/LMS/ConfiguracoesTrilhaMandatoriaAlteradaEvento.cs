namespace br.ixvanor.produto.core.eventos.Produtos.LMS
{
    /// <summary>
    /// Carries only the id of the changed mandatory-trail configuration.
    /// </summary>
    public class ConfiguracoesTrilhaMandatoriaAlteradaEvento
    {
        public int IdConfiguracao { get; set; }
    }
}
