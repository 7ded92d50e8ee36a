namespace br.ixvanor.produto.core.dominio.Core.ObjetosValor
{
    public enum UsuarioStatus
    {
        Ativo,
        Demitido,
        TrocarSenha
    }
}
