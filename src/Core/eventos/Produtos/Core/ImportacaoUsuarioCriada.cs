/*
 * Names a newly created user import by id and data file name.
 */
namespace br.ixvanor.produto.core.eventos.Produtos.Core
{
    public class ImportacaoUsuarioCriada
    {
        public int Id { get; set; }

        public string NomeArquivoDados { get; set; }
    }
}
