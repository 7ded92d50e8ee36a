/*
 * A vocabulary term from an import: its type, from and to texts, code, and whether it is new.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class TermoVocabularioCriadoEvento
    {
        public int IdImportacao { get; set; }

        public string Tipo { get; set; }

        public string De { get; set; }

        public string Para { get; set; }

        public string Codigo { get; set; }

        public bool EhNovo { get; set; }
    }
}
