/*
 * Static conversion helpers for the import consumer: a numeric document-type code maps to a type
 * name, which decides whether a CPF value goes through Cpf.TratarCpf, and integer text is parsed
 * with zero as fallback.
 */
using br.ixvanor.produto.core.dominio.Core.ObjetosValor;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using br.ixvanor.produto.mensagens.consumidor.Common;
using Dapper;
using OfficeOpenXml;
using System.Data.SqlClient;

namespace br.ixvanor.produto.mensagens.consumidor.Handlers
{
    public partial class ConsumidorImportacaoUsuarioCriada : HandleMessageBase<ImportacaoUsuarioCriada>
    {
        private static string ObterTipoDocumento( string tipoDocumento)
        {
            var tipo = string.Empty;
            // Code "4", null and any unlisted code match no case, so an empty string is returned.
            switch (tipoDocumento)
            {
                case "1":
                    tipo = "Cpf";
                    break;
                case "2":
                    tipo = "Rg";
                    break;
                case "3":
                    tipo = "Passaporte";
                    break;
                case "5":
                    tipo = "Outro";
                    break;

            }

            return tipo;
        }

        private static string TrataCpf(string cpf, string tipoDocumento)
        {
            var cpfTratado = cpf;

            // Compares the mapped name, such as "Cpf" from code "1", not the raw code; an empty
            // value is returned unchanged.
            if (tipoDocumento == "Cpf" && cpf != "")
                cpfTratado = Cpf.TratarCpf(cpf);

            return cpfTratado;
        }
        private static int Converta(string valor)
        {
            int retorno;
            if (int.TryParse(valor, out retorno))
            {
                return retorno;
            }

            // Blank, non-numeric or out-of-range text yields 0; for example "12a" gives 0.
            return 0;
        }
       
    }
}
