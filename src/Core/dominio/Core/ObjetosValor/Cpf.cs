using System.Linq;

namespace br.ixvanor.produto.core.dominio.Core.ObjetosValor
{
    /// <summary>
    /// The Brazilian individual taxpayer number: 11 digits, the last two being check digits.
    /// </summary>
    public static class Cpf
    {
        /// <summary>
        /// The stored form of a CPF: its digits only, with the leading zeros that a spreadsheet
        /// drops put back.
        /// </summary>
        public static string TratarCpf(string cpf)
        {
            if (cpf == null)
            {
                return null;
            }
            var digitos = new string(cpf.Where(char.IsDigit).ToArray());
            return digitos.Length == 0 ? digitos : digitos.PadLeft(11, '0');
        }

        /// <summary>
        /// True when the number has 11 digits (punctuation aside), not all equal, and both check
        /// digits match the modulo-11 rule.
        /// </summary>
        public static bool CpfEhValido(string cpf)
        {
            var digitos = TratarCpf(cpf);
            if (digitos == null || digitos.Length != 11 || digitos.Distinct().Count() == 1)
            {
                return false;
            }
            return DigitoVerificador(digitos, 9) == digitos[9] - '0' && DigitoVerificador(digitos, 10) == digitos[10] - '0';
        }

        private static int DigitoVerificador(string digitos, int quantidade)
        {
            var soma = 0;
            for (var i = 0; i < quantidade; i++)
            {
                soma += (digitos[i] - '0') * (quantidade + 1 - i);
            }
            var resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }
    }
}
