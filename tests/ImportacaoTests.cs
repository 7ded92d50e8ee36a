using System.Linq;
using br.ixvanor.produto.core.eventos.Produtos.Core;
using Xunit;

namespace br.ixvanor.produto.mensagens.consumidor.Tests
{
    [Collection("Servico")]
    public class ImportacaoTests
    {
        private readonly Servico _servico;

        public ImportacaoTests(Servico servico)
        {
            _servico = servico;
        }

        [Fact]
        public void ImportacaoCursoOnlineProcessar_executa_a_importacao()
        {
            var pedido = _servico.Envie(new ImportacaoCursoOnlineProcessar()).Single();

            Assert.Equal("exec [dbo].[PROC_Executar_ImportacaoCursoOnline]", pedido.Sql);
            Assert.Equal("recorded", pedido.Resultado);
        }

        [Fact]
        public void ImportacaoCursoPresencialProcessar_importa_agenda_e_depois_participacao()
        {
            var pedidos = _servico.Envie(new ImportacaoCursoPresencialProcessar());

            Assert.Equal(new[] { "exec [dbo].[PROC_Executar_ImportacaoAgendaCursoPresencial]", "exec [dbo].[PROC_Executar_ImportacaoParticipacaoCursoPresencial]" },
                pedidos.Select(p => p.Sql));
            Assert.All(pedidos, p => Assert.Equal("recorded", p.Resultado));
        }

        [Fact]
        public void ImportacaoParticipacaoCursoOnline_so_confirma_a_mensagem()
        {
            Assert.Empty(_servico.Envie(new ImportacaoParticipacaoCursoOnlineEvento()));
        }
    }
}
