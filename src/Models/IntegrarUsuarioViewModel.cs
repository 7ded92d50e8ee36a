/*
 * Describes one user as received for integration: plain string fields for identity, account and
 * employment data, nested objects for document, company, unit, department, position, cost center
 * and leader, and lists of target audiences and access groups. The constructor sets defaults
 * before any property is assigned. Both lists start empty, and three update flags get starting
 * values: two come from the application's appSettings and one is fixed to false. A caller that
 * later sets any of these properties replaces the default.
 */
using System.Collections.Generic;
using System.Configuration;

namespace br.ixvanor.produto.mensagens.consumidor.Models
{
    public class IntegrarUsuarioViewModel
    {
        public IntegrarUsuarioDocumentoViewModel Documento { get; set; }
        public string Nome { get; set; }
        public string NomeCivil { get; set; }
        public string Login { get; set; }
        public string Email { get; set; }
        public string Senha { get; set; }
        public string DataDeNascimento { get; set; }
        public string Sexo { get; set; }
        public string EstadoCivil { get; set; }
        public string Endereco { get; set; }
        public string CodigoIsoDoPais { get; set; }
        public string SiglaDoIdioma { get; set; }
        public string TelefoneDeContato { get; set; }
        public string Perfil { get; set; }
        public string Status { get; set; }
        public bool AceitouTermoDeUso { get; set; }
        public bool EnviarEmailComASenhaNoCadastro { get; set; }
        public string DataDeAdmissao { get; set; }
        public string Matricula { get; set; }
        public IntegrarUsuarioEmpresaViewModel Empresa { get; set; }
        public IntegrarUsuarioUnidadeViewModel Unidade { get; set; }
        public IntegrarUsuarioDepartamentoViewModel Departamento { get; set; }
        public IntegrarUsuarioCargoViewModel Cargo { get; set; }
        public IntegrarUsuarioCentroCustoViewModel CentroCusto { get; set; }
        public IntegrarUsuarioLiderViewModel Lider { get; set; }
        public IEnumerable<IntegrarUsuarioPublicoAlvoViewModel> PublicosAlvo { get; set; }
        public bool AtualizarPublicoAlvo { get; set; }
        public bool AtualizarGrupoAcessoUsuario { get; set; }
        public IEnumerable<IntegrarUsuarioGrupoAcessoUsuarioViewModel> GruposAcessoUsuario { get; set; }
        public bool AtualizarPerfil { get; set; }
        public string PeriodoDeAcessoConsultorDataInicial { get; set; }
        public string PeriodoDeAcessoConsultorDataFinal { get; set; }

        public IntegrarUsuarioViewModel()
        {
            // Both collections start as empty lists, so code that enumerates PublicosAlvo or
            // GruposAcessoUsuario on a freshly built instance finds zero items instead of null;
            // the setter can still assign null.
            PublicosAlvo = new List<IntegrarUsuarioPublicoAlvoViewModel>();
            // Read by the configuration helper's flag reader: "yes" or "true" in any case is
            // true, and a missing key or any other value is false.
            AtualizarPublicoAlvo = Helpers.Configuracao.GetBool(ConfigurationManager.AppSettings["AtualizarPublicoAlvo"], false);
            GruposAcessoUsuario = new List<IntegrarUsuarioGrupoAcessoUsuarioViewModel>();
            // No appSetting backs this flag, unlike the two beside it, so it stays false until a
            // caller sets it.
            AtualizarGrupoAcessoUsuario = false;
            AtualizarPerfil = Helpers.Configuracao.GetBool(ConfigurationManager.AppSettings["AtualizarPerfil"], false);
        }
    }
}
