/*
 * Flat shape of one user for the Web API's integration: personal and contact fields as text, plus
 * links to company, unit, department, position, leader, audiences and access groups.
 */
using System.Collections.Generic;

namespace br.ixvanor.produto.core.dominio.Core.DTO.Integracao.Usuario
{
    /// <summary>
    /// A user as the Web API's integration takes and returns it.
    /// </summary>
    public class IntegracaoDeUsuarioDTO
    {
        /// <summary>
        /// Document number and type, both strings; IntegracaoDeUsuarioLiderDTO points to the leader
        /// in the same way.
        /// </summary>
        public IntegracaoDeUsuarioDocumentoDTO Documento { get; set; }

        public string Nome { get; set; }

        public string Login { get; set; }

        public string Email { get; set; }

        public string Endereco { get; set; }

        public string TelefoneDeContato { get; set; }

        /// <summary>
        /// Dates are held as strings, not DateTime, so this type does not check their format;
        /// DataDeAdmissao is the same.
        /// </summary>
        public string DataDeNascimento { get; set; }

        public string Sexo { get; set; }

        public string EstadoCivil { get; set; }

        public string CodigoIsoDoPais { get; set; }

        public string SiglaDoIdioma { get; set; }

        public string Perfil { get; set; }

        public string Status { get; set; }

        public bool EnviarEmailComASenhaNoCadastro { get; set; }

        public bool AceitouTermoDeUso { get; set; }

        public string DataDeAdmissao { get; set; }

        public string Matricula { get; set; }

        /// <summary>
        /// Company, unit, department and position are each referenced by the client's identifier
        /// text, not by an internal id.
        /// </summary>
        public IntegracaoDeUsuarioEmpresaDTO Empresa { get; set; }

        public IntegracaoDeUsuarioUnidadeDTO Unidade { get; set; }

        public IntegracaoDeUsuarioDepartamentoDTO Departamento { get; set; }

        public IntegracaoDeUsuarioCargoDTO Cargo { get; set; }

        public IntegracaoDeUsuarioLiderDTO Lider { get; set; }

        public List<IntegracaoDeUsuarioPublicoAlvoDTO> PublicosAlvo { get; set; }

        public bool AtualizarPublicoAlvo { get; set; }

        public List<IntegracaoDeUsuarioGrupoAcessoUsuarioDTO> GruposAcessoUsuario { get; set; }

        public bool AtualizarGrupoAcessoUsuario { get; set; }

        public bool AtualizarPerfil { get; set; }
    }
}
