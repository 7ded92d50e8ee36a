using System.Collections.Generic;
using br.ixvanor.produto.mensagens.consumidor.Models;

namespace IxvaNor.Produto.WebApi.Models.IntegrarUsuario
{
    /// <summary>
    /// View que recebe uma lista de dados de integração
    /// </summary>
    public class IntegracaoUsuariosViewModel
    {
        /// <summary>
        /// Lista de dados do usuario que serão integrados
        /// </summary>
        public IEnumerable<IntegrarUsuarioViewModel> Dados { get; set; }

        /// <summary>
        /// Timestamp da requisição a ser feita, de maneira a identificar uma mesma fonte de dados
        /// </summary>
        public string Timestamp { get; set; }
    }
}
