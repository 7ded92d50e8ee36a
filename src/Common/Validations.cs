/*
 * Static checks for rows of a spreadsheet user import. Some checks read the sheet through EPPlus
 * ranges; others query an IDbContext using fields read from a dynamic row object. The sheet checks
 * count matching cells or group rows. The database checks look for another user who already holds
 * the same login, matricula, email or document, and they identify that user by document text plus
 * the type name from ObterTipoDocumento. Most database checks write the value they found into a
 * ref string, overwriting it, and return true on conflict. Missing input usually yields false,
 * while IdiomaInvalido treats a null code as invalid.
 */
using System.Text.RegularExpressions;
using br.ixvanor.produto.core.dominio.Core.Extensions;
using br.ixvanor.produto.core.dominio.Core.ObjetosValor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OfficeOpenXml;
using OfficeOpenXml.DataValidation;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using br.ixvanor.produto.core.dominio.Core;

namespace br.ixvanor.produto.mensagens.consumidor.Common
{
    /// <summary>
    /// All members are static and keep no state between calls; the only things they share are the
    /// sheet and the database context passed in.
    /// </summary>
    public class Validations
    {
        /// <summary>
        /// Counts the non-empty cells in the range whose text equals value's text, using an
        /// ordinal, case-sensitive comparison. More than one match is required because the cell
        /// holding value is counted too. value.ToString() runs for each non-empty cell, so a null
        /// value throws once such a cell is reached.
        /// </summary>
        public static bool IsDuplicate(ExcelRange cells, string range, object value)
        {
            int cellsIguais = cells[range].Where(cell => cell.Value != null && cell.Value.ToString() == value.ToString()).Count();

            return cellsIguais > 1;
        }

        /// <summary>
        /// colTypeDoc is a bare column letter. Each document cell's row number, taken from its
        /// address by RemoverLetters, is appended to it, so with colTypeDoc "A" the cell B12 reads
        /// its type from A12.
        /// </summary>
        public static bool IsDocumentDuplicate(ExcelRange cells, string colTypeDoc, string rangeDoc, object value)
        {
            try
            {
                // Builds each row's key as type-column text followed by the document, e.g. type
                // "1" and document "12345678900" gives "112345678900", compared case-insensitively
                // with value. An empty type cell adds no text.
                int cellsDocumento = cells[rangeDoc].Where(cell => cell.Value != null && (Convert.ToString(cells[colTypeDoc + RemoverLetters(cell.Address).ToString()].Value) + cell.Value.ToString()).ToLower() == value.ToString().ToLower()).Count();

                // The row being checked matches itself, so one match means unique.
                return cellsDocumento > 1;
            }
            catch (Exception)
            {
                // Any exception raised while building addresses or reading cells is reported as no
                // duplicate.
                return false;
            }
        }

        /// <summary>
        /// Keeps only digits and dots, so an address like "AB105" becomes "105". That row number is
        /// then used to address another column of the same row.
        /// </summary>
        private static string RemoverLetters(string value)
        {
            return Regex.Replace(value, "[^0-9.]", string.Empty);
        }

        /// <summary>
        /// Scans from rowIndex down to the sheet's last used row and never looks above it. It takes
        /// the rows whose reference-column text equals the reference row's text after trimming,
        /// case-insensitively in the current culture.
        /// </summary>
        public static bool IsDuplicatedBy(int rowIndex, int referenceColumIndex, int secundaryColumIndex, ExcelWorksheet worksheet, int limitVariation = 1)
        {
            // Maps each secondary-column text to a row count; only the number of distinct keys
            // decides the result.
            var grouped = new Dictionary<string, int>();
            var referenceValue = worksheet.Cells[rowIndex, referenceColumIndex].Text;

            for (int i = rowIndex; i <= worksheet.Dimension.End.Row; i++)
            {
                var internalValue = worksheet.Cells[i, referenceColumIndex].Text;

                if (internalValue.Trim().Equals(referenceValue.Trim(), StringComparison.CurrentCultureIgnoreCase))
                {
                    // The secondary text is used untrimmed and as an exact dictionary key, so "A"
                    // and "A " count as two different values.
                    var secundaryValue = worksheet.Cells[i, secundaryColumIndex].Text;

                    if (!grouped.ContainsKey(secundaryValue)) grouped.Add(secundaryValue, 0);

                    grouped[secundaryValue]++;
                }
            }

            // With the default limit of 1, true means the reference value appears with two or more
            // secondary values. For example, secondaries "A", "A", "B" give two keys, and 2 > 1.
            return grouped.Count > limitVariation;
        }

        /// <summary>
        /// When IsNotEmpty fails, returns false without calling the CPF validator; otherwise the
        /// validator receives the trimmed text.
        /// </summary>
        public static bool Cpf(string value)
        {
            return value.IsNotEmpty() && br.ixvanor.produto.core.dominio.Core.ObjetosValor.Cpf.CpfEhValido(value.SafeTrim());
        }
        public static bool Email(string value)
        {
            return value.IsNotEmpty() && br.ixvanor.produto.core.dominio.Core.ObjetosValor.Email.EUmEmailValido(value.SafeTrim());
        }

        /// <summary>
        /// Returns true when the email's domain part is listed in DominiosValidos.
        /// documentoUsuarioLog is overwritten with the matched domain, or with null when nothing
        /// matches; on the early false returns it is left untouched.
        /// </summary>
        public static bool ValidarDominioEmail(IDbContext dbContext, dynamic valor, ref string documentoUsuarioLog)
        {
            string email = (valor.Email != null) ? valor.Email.ToString().Trim() : null;

            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }
            else
            {
                string dominio;
                try
                {
                    dominio = email.Substring(email.IndexOf("@"), email.Length - email.IndexOf("@"));
                }
                catch
                {
                    return false;
                }

                bool dominioValido = false;

                using (var transaction = dbContext.GetCurrentTransaction(IsolationLevel.ReadUncommitted))
                {
                    documentoUsuarioLog = dbContext.Query<string>("SELECT dominio FROM DominiosValidos WHERE dominio = @dominio",
                                                                                                 new { dominio },
                                                                                                 transaction)
                                                                                                 .FirstOrDefault();

                    if (!string.IsNullOrEmpty(documentoUsuarioLog)) { dominioValido = true; }
                }

                return dominioValido;
            }
        }
        /// <summary>
        /// Turns the sheet's numeric type code into the DocumentoTipo text stored in Usuario. "4"
        /// and every other unlisted code give an empty string, which the queries then compare as
        /// is. The argument must be non-null because Trim is called on it.
        /// </summary>
        private static string ObterTipoDocumento(string tipoDocumento)
        {
            string tipoDoc = string.Empty;
            switch (tipoDocumento.Trim())
            {
                case "1":
                    tipoDoc = "Cpf";
                    break;
                case "2":
                    tipoDoc = "Rg";
                    break;
                case "3":
                    tipoDoc = "Passaporte";
                    break;
                case "5":
                    tipoDoc = "Outro";
                    break;
            }
            return tipoDoc;
        }

        /// <summary>
        /// Returns true when a stored user, other than the one identified by this document and
        /// type, already uses this login, matricula or email. Login and type are required.
        /// Matricula and email may be null, and a null parameter matches no row under standard SQL
        /// null comparison.
        /// </summary>
        public static bool DadosDeIdentificacaoUsuarioInvalido(IDbContext dbContext, dynamic valor)
        {
            string login = (valor.Login != null) ? valor.Login.ToString().Trim() : null;
            string tipoDocumento = (valor.TipoDocumento != null) ? valor.TipoDocumento.ToString().Trim() : null;

            if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(tipoDocumento))
            {
                return false;
            }
            else
            {
                string matricula = (valor.Matricula != null) ? valor.Matricula.ToString().Trim() : null;
                string email = (valor.Email != null) ? valor.Email.ToString().Trim() : null;
                string documentoNumerico = (valor.Documento != null) ? valor.Documento.ToString().Trim() : null;
                // A CPF is compared in its stored form, as LoginInvalido and MatriculaInvalida do.
                documentoNumerico = tipoDocumento == "1" ? br.ixvanor.produto.core.dominio.Core.ObjetosValor.Cpf.TratarCpf(documentoNumerico) : documentoNumerico;

                bool dadosDeIdentificacaoInvalido = false;
                // A count above zero marks the data invalid; which field conflicted is not
                // reported.
                using (var transaction = dbContext.GetCurrentTransaction(IsolationLevel.ReadUncommitted))
                {
                    dadosDeIdentificacaoInvalido = dbContext.Query<int>(@"SELECT COUNT(*) FROM Usuario
                                                            WHERE 
                                                            ([Login] = @login
                                                            OR [Matricula] = @matricula
                                                            OR [Email] = @email)
                                                            AND NOT (
                                                                    [Documento] = @documento 
                                                                    AND [DocumentoTipo] = @tipoDocumento
                                                            )",
                                                             new { login, matricula, email, documento = documentoNumerico, tipoDocumento = ObterTipoDocumento(tipoDocumento) },
                                                             transaction).FirstOrDefault() > 0;
                }
                return dadosDeIdentificacaoInvalido;
            }
        }

        /// <summary>
        /// Flags an email already held by a user with another document. It first checks whether the
        /// sheet reassigns that user: the user's document is searched in rangeDocumento, and if
        /// that row shows a different email, no conflict is reported.
        /// </summary>
        public static bool EmailInvalido(IDbContext dbContext, dynamic valor, ref string documentoUsuarioLog, ExcelRange cells, string rangeDocumento, string colunaDoEmail)
        {
            string tipoDocumento = (valor.TipoDocumento != null) ? valor.TipoDocumento.ToString().Trim() : null;
            // Unlike the type, email and document are not trimmed, so surrounding spaces reach
            // both the query and the sheet comparison below.
            string email = (valor.Email != null) ? valor.Email.ToString() : null;
            string documento = (valor.Documento != null) ? valor.Documento.ToString() : null;
            // A CPF is compared in its stored form, as LoginInvalido and MatriculaInvalida do.
            documento = tipoDocumento == "1" ? br.ixvanor.produto.core.dominio.Core.ObjetosValor.Cpf.TratarCpf(documento) : documento;

            if (string.IsNullOrEmpty(tipoDocumento) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(documento))
            {
                return false;
            }
            else
            {
                bool emailEInvalido = false;
                using (var transaction = dbContext.GetCurrentTransaction(IsolationLevel.ReadUncommitted))
                {
                    // documentoUsuarioLog receives the first conflicting user's document, or null
                    // when there is none.
                    documentoUsuarioLog = dbContext.Query<string>(@"SELECT Documento FROM Usuario
                                                            WHERE 
                                                            [Email] = @email
                                                            AND NOT (
                                                                    [Documento] = @documento 
                                                                    AND [DocumentoTipo] = @tipoDocumento
                                                            )",
                                                    new { email, documento, tipoDocumento = ObterTipoDocumento(tipoDocumento) },
                                                    transaction).FirstOrDefault();
                    if (!string.IsNullOrEmpty(documentoUsuarioLog))
                    {
                        var documentoUsuario = documentoUsuarioLog;
                        // Takes the first document cell whose text contains the found document
                        // anywhere, not only cells that match it exactly.
                        var enderecoDoDocumento = cells[rangeDocumento].Where(cell => cell.Value != null && cell.Value.ToString().Contains(documentoUsuario)).Select(cell => cell.Address).FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(enderecoDoDocumento))
                        {
                            // Extracts the row number from the address: "B7" gives "7", and with
                            // colunaDoEmail "E" the email is read from "E7:E7". Reassigning
                            // colunaDoEmail affects only this call.
                            var numeroDaLinha = new string(enderecoDoDocumento.ToArray().Where(char.IsDigit).ToArray());
                            colunaDoEmail = string.Format("{0}{1}", colunaDoEmail, numeroDaLinha);
                            var rangeDoEmailDoBanco = string.Format("{0}:{0}", colunaDoEmail);
                            var emailDaPlanilha = cells[rangeDoEmailDoBanco].Value;
                            // string.Equals(object) is true only for a string cell holding the
                            // same case-sensitive text. A differing email in that row therefore
                            // leaves the result false.
                            if (email.Equals(emailDaPlanilha))
                            {
                                emailEInvalido = true;
                            }
                            
                        }
                        else
                        {
                            // The conflicting user's document is not in the sheet, so nothing in
                            // this import changes that user's email.
                            emailEInvalido = true;
                        }
                    }
                }
                return emailEInvalido;
            }
        }

        /// <summary>
        /// Flags a matricula that a user with another document or type already holds in the company
        /// whose translated name, in the row's language, equals Empresa. documentoUsuarioLog gets
        /// that user's document.
        /// </summary>
        public static bool MatriculaInvalida(IDbContext dbContext, dynamic valor, ref string documentoUsuarioLog)
        {
            string tipoDocumento = (valor.TipoDocumento != null) ? valor.TipoDocumento.ToString().Trim() : null;
            string matricula = (valor.Matricula != null) ? valor.Matricula.ToString() : null;
            string documento = (valor.Documento != null) ? valor.Documento.ToString() : null;
            string empresa = (valor.Empresa != null) ? valor.Empresa.ToString() : null;
            string idiomaNomeEmpresa = (valor.Idioma != null) ? valor.Idioma.ToString() : null;
            // Runs before the required-field check and outside the transaction. If Idioma matches
            // no Sigla, idiomaId is null; the join's IdIdioma comparison with NULL then matches
            // nothing, so the matricula is never flagged.
            string idiomaId = dbContext.Query<string>("SELECT id FROM Idioma WHERE Sigla = @Idioma", new { Idioma = idiomaNomeEmpresa }, true).FirstOrDefault();

            // Only type "1" is passed through TratarCpf, and this happens before the emptiness
            // check, so that check sees the converted value.
            string documentoTratado = tipoDocumento == "1" ? br.ixvanor.produto.core.dominio.Core.ObjetosValor.Cpf.TratarCpf(documento) : documento;

            if (string.IsNullOrEmpty(tipoDocumento) || string.IsNullOrEmpty(matricula) || string.IsNullOrEmpty(documentoTratado) || string.IsNullOrEmpty(empresa))
            {
                return false;
            }
            else
            {
                bool matriculaInvalida = false;
                using (var transaction = dbContext.GetCurrentTransaction(IsolationLevel.ReadUncommitted))
                {
                    documentoUsuarioLog = dbContext.Query<string>(@"SELECT U.Documento FROM  Usuario U
                                                            INNER JOIN Posicao P 
                                                            ON U.IdPosicao = P.Id
                                                            INNER JOIN EmpresaTraducao ET 
                                                            ON P.IdEmpresa = ET.IdEmpresa AND ET.IdIdioma = @idIdioma
                                                            WHERE 
                                                            U.Matricula = @matricula
                                                            AND NOT (
                                                                    U.Documento = @documento 
                                                                    AND U.DocumentoTipo = @tipoDocumento
                                                            )
                                                            AND ET.Nome = @empresa",
                                                    new { documento = documentoTratado, matricula, tipoDocumento = ObterTipoDocumento(tipoDocumento), empresa, idIdioma = idiomaId },
                                                    transaction).FirstOrDefault();
                    if (!string.IsNullOrEmpty(documentoUsuarioLog))
                    {
                        matriculaInvalida = true;
                    }
                }
                return matriculaInvalida;
            }
        }

        /// <summary>
        /// Follows the same pattern as MatriculaInvalida without the company filter. Any user with
        /// this login but a different document or type makes the result true, and that user's
        /// document goes to documentoUsuarioLog.
        /// </summary>
        public static bool LoginInvalido(IDbContext dbContext, dynamic valor, ref string documentoUsuarioLog)
        {
            string tipoDocumento = (valor.TipoDocumento != null) ? valor.TipoDocumento.ToString().Trim() : null;
            string login = (valor.Login != null) ? valor.Login.ToString() : null;
            string documento = (valor.Documento != null) ? valor.Documento.ToString() : null;

            string documentoTratado = tipoDocumento == "1" ? br.ixvanor.produto.core.dominio.Core.ObjetosValor.Cpf.TratarCpf(documento) : documento;

            if (string.IsNullOrEmpty(tipoDocumento) || string.IsNullOrEmpty(login) || string.IsNullOrEmpty(documentoTratado))
            {
                return false;
            }
            else
            {
                bool loginInvalido = false;
                using (var transaction = dbContext.GetCurrentTransaction(IsolationLevel.ReadUncommitted))
                {
                    documentoUsuarioLog = dbContext.Query<string>(@"SELECT Documento FROM Usuario
                                                            WHERE 
                                                            [Login] = @login
                                                            AND NOT (
                                                                    [Documento] = @documento 
                                                                    AND [DocumentoTipo] = @tipoDocumento
                                                            )",
                                                    new { documento = documentoTratado, login, tipoDocumento = ObterTipoDocumento(tipoDocumento) },
                                                    transaction).FirstOrDefault();
                    if (!string.IsNullOrEmpty(documentoUsuarioLog))
                    {
                        loginInvalido = true;
                    }
                }
                return loginInvalido;
            }
        }

        /// <summary>
        /// A missing SiglaIdioma counts as invalid. A code that is empty after trimming is not
        /// null, so it is still queried.
        /// </summary>
        public static bool IdiomaInvalido(IDbContext dbContext, dynamic valor)
        {
            string siglaIdioma = (valor.SiglaIdioma != null) ? valor.SiglaIdioma.ToString().Trim() : null;

            if (siglaIdioma == null)
                return true;

            using (var transaction = dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                // The COUNT(1) result is read as a bool: zero rows gives false, so an unknown code
                // returns true.
                var idioma = dbContext.Query<bool>(@"SELECT COUNT(1)
                                                        FROM  Idioma WITH(NOLOCK)
                                                        WHERE Sigla = @sigla",
                                                        new { sigla = siglaIdioma },
                                                        transaction).First();
                return !idioma;
            }
        }

        /// <summary>
        /// Returns false when the language or country is missing or the language is unknown.
        /// IdiomaInvalido comes last in the condition, so it queries only when both fields are
        /// present, using its own transaction before this one opens.
        /// </summary>
        public static bool PaisInvalido(IDbContext dbContext, dynamic valor)
        {
            string siglaIdioma = (valor.SiglaIdioma != null) ? valor.SiglaIdioma.ToString().Trim() : null;
            string nomePais = (valor.NomePais != null) ? valor.NomePais.ToString().Trim() : null;

            if (string.IsNullOrEmpty(siglaIdioma) || string.IsNullOrEmpty(nomePais) || IdiomaInvalido(dbContext, valor))
                return false;

            var paisInvalido = false;
            using (var transaction = dbContext.GetCurrentTransaction(IsolationLevel.ReadCommitted))
            {
                // IdiomaInvalido has just confirmed that a row with this Sigla exists, which is
                // what lets First find one here.
                var idIdioma = dbContext.Query<int>(@"SELECT Id
                                                        FROM  Idioma WITH(NOLOCK)
                                                        WHERE Sigla = @sigla",
                                                     new { sigla = siglaIdioma },
                                                     transaction).First();

                // The country must exist among the translations in that language, so a name known
                // only in another language is invalid.
                var paisExiste = dbContext.Query<bool>(@"SELECT COUNT(1) FROM PaisTraducao
                                                           WHERE Nome = @nomePais 
                                                           AND IdIdioma = @idIdioma",
                                                    new { nomePais, idIdioma },
                                                    transaction).FirstOrDefault();
                if (!paisExiste)
                {
                    paisInvalido = true;
                }
            }
            return paisInvalido;
        }

        /// <summary>
        /// Departamento and CodigoClienteDepartamento must pair up one-to-one: "A,B" with "1,2,3"
        /// gives 2 against 3 pieces, so true. An empty string splits into one piece. Both members
        /// must be non-null strings for the dynamic Split calls not to throw.
        /// </summary>
        public static bool TamanhoInvalido(dynamic valor)
        {
            var departamentos = valor.Departamento.Split(',');
            var codigosDepartamento = valor.CodigoClienteDepartamento.Split(',');
            return (departamentos.Length == codigosDepartamento.Length ? false : true);
        }

        /// <summary>
        /// The leader is accepted when the sheet holds a row whose type-plus-document key equals
        /// value, built as in IsDocumentDuplicate but without its exception handling. It is also
        /// accepted when Usuario already has that type and document. It is invalid only when
        /// neither holds and both leader fields are present.
        /// </summary>
        public static bool LiderInvalido(IDbContext dbContext, dynamic valor, ExcelRange cells, string colTypeDoc, string rangeDoc, object value, ref string documentoUsuarioLog)
        {
            int cellsLider = cells[rangeDoc].Where(cell => cell.Value != null && (Convert.ToString(cells[colTypeDoc + RemoverLetters(cell.Address).ToString()].Value) + cell.Value.ToString()).ToLower() == value.ToString().ToLower()).Count();
            string tipoDocumentoLider = (valor.TipoDocumentoLider != null) ? valor.TipoDocumentoLider.ToString().Trim() : null;
            string documentoLider = (valor.DocumentoLider != null) ? valor.DocumentoLider.ToString() : null;
            // TratarCpf applies only to the database lookup; the sheet comparison above uses the
            // raw key in value.
            var ValorProcurado = tipoDocumentoLider == "1" ? br.ixvanor.produto.core.dominio.Core.ObjetosValor.Cpf.TratarCpf(documentoLider) : documentoLider;

            // A single matching row in the sheet is enough, and in that case the database is not
            // queried.
            if (cellsLider <= 0)
            {
                if (string.IsNullOrEmpty(tipoDocumentoLider) || string.IsNullOrEmpty(ValorProcurado))
                {
                    return false;
                }
                else
                {
                    bool liderInvalido = false;
                    using (var transaction = dbContext.GetCurrentTransaction(IsolationLevel.ReadUncommitted))
                    {
                        // documentoUsuarioLog gets the leader's stored document, or null when none
                        // exists, in which case the leader is invalid.
                        documentoUsuarioLog = dbContext.Query<string>(@"SELECT Documento FROM Usuario
                                                            WHERE 
                                                            DocumentoTipo = @tipoDocumento
                                                            AND
                                                            Documento = @documento
                                                            ",
                                                        new { documento = ValorProcurado, tipoDocumento = ObterTipoDocumento(tipoDocumentoLider) },
                                                        transaction).FirstOrDefault();
                        if (string.IsNullOrEmpty(documentoUsuarioLog))
                        {
                            liderInvalido = true;
                        }
                    }
                    return liderInvalido;
                }
            }
            else
            {
                return false;
            }
        }
           
    }
}
