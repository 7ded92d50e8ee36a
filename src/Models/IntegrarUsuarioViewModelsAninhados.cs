using System;

namespace br.ixvanor.produto.mensagens.consumidor.Models
{
    /// <summary>
    /// Centro de custo de um usuário para a integração do usuario 
    /// </summary>
    public class IntegrarUsuarioCentroCustoViewModel
    {
        /// <summary>
        /// Client-side identifier used to match the cost centre; the name is only descriptive.
        /// </summary>
        public String IdentificadorDoCliente { get; set; }

        public String Nome { get; set; }
    }

    /// <summary>
    /// Cargo de um usuário para a integração do usuario 
    /// </summary>
    public class IntegrarUsuarioCargoViewModel
    {
        public String IdentificadorDoCliente { get; set; }

        public String Nome { get; set; }

        /// <summary>
        /// Each cargo carries its own level, sent nested instead of as a separate list.
        /// </summary>
        public IntegrarUsuarioNivelDoCargoViewModel NivelDoCargo { get; set; }
    }

    /// <summary>
    /// Departamento de um usuário para a integração do usuario 
    /// </summary>
    public class IntegrarUsuarioDepartamentoViewModel
    {
        public String IdentificadorDoCliente { get; set; }

        public String Nome { get; set; }

        public IntegrarUsuarioCentroCustoViewModel CentroCusto { get; set; }

        /// <summary>
        /// Departments nest through DepartamentoPai, so a chain of parents can be sent; the chain
        /// ends where the parent is null.
        /// </summary>
        public IntegrarUsuarioDepartamentoViewModel DepartamentoPai { get; set; }
    }

    /// <summary>
    /// A document pairs a number with its type; leaders are identified through a document, not by a
    /// client identifier.
    /// </summary>
    public class IntegrarUsuarioDocumentoViewModel
    {
        public String Numero { get; set; }

        public String Tipo { get; set; }
    }

    /// <summary>
    /// Empresa de um usuário para a integração do usuario 
    /// </summary>
    public class IntegrarUsuarioEmpresaViewModel
    {
        public String IdentificadorDoCliente { get; set; }

        public String Nome { get; set; }
    }

    /// <summary>
    /// GrupoAcessoUsuarios de um usuário para a integração do usuario 
    /// </summary>
    public class IntegrarUsuarioGrupoAcessoUsuarioViewModel
    {
        public String Nome { get; set; }
    }

    /// <summary>
    /// Líder de um usuário para a integração do usuario 
    /// </summary>
    public class IntegrarUsuarioLiderViewModel
    {
        /// <summary>
        /// The leader is found by document alone, so both Numero and Tipo must be filled.
        /// </summary>
        public IntegrarUsuarioDocumentoViewModel Documento { get; set; }
    }

    /// <summary>
    /// Nível de ocupação de um usuário para a integração do usuario 
    /// </summary>
    public class IntegrarUsuarioNivelDoCargoViewModel
    {
        public String IdentificadorDoCliente { get; set; }

        public String Nome { get; set; }
    }

    /// <summary>
    /// PublicoAlvo de um usuário para a integração do usuario 
    /// </summary>
    public class IntegrarUsuarioPublicoAlvoViewModel
    {
        public String IdentificadorDoCliente { get; set; }

        public String Nome { get; set; }

        /// <summary>
        /// Target audiences form a tree through PublicoAlvoPai; a null parent marks the root.
        /// </summary>
        public IntegrarUsuarioPublicoAlvoViewModel PublicoAlvoPai { get; set; }
    }

    /// <summary>
    /// Unidade de um usuário para a integração do usuario 
    /// </summary>
    public class IntegrarUsuarioUnidadeViewModel
    {
        public String IdentificadorDoCliente { get; set; }

        public String Nome { get; set; }
    }
}
