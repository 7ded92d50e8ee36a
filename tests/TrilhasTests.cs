/*
 * Checks how the consumer handles trail (Trilha) events: each test sends one event through the
 * shared service and compares the exact SQL texts, their order and their parameter values in the
 * resulting journal entries. Where a statement must be transactional, the test also looks for a
 * commit entry with the same transaction id.
 */
using System.Linq;
using br.ixvanor.produto.core.eventos;
using br.ixvanor.produto.core.eventos.Produtos.LMS;
using Xunit;

namespace br.ixvanor.produto.mensagens.consumidor.Tests
{
    /// <summary>
    /// Joins the shared collection so the service is started only once and these tests never run in
    /// parallel with the user tests.
    /// </summary>
    [Collection("Servico")]
    public class TrilhasTests
    {
        private readonly Servico _servico;

        public TrilhasTests(Servico servico)
        {
            _servico = servico;
        }

        [Fact]
        public void TrilhaCriada_atualiza_visibilidade_hierarquia_e_traducao()
        {
            var pedidos = _servico.Envie(new TrilhaCriada { IdTrilha = 7 });

            // Order is part of the contract: visibility first, then the audience hierarchy, then
            // the translation.
            Assert.Equal(new[] { "EXEC PROC_AtualizarIdsTrilhasVisiveis NULL, @IdTrilha", "EXEC PROC_AtualizaHierarquiaPublicosAlvo", "EXEC PROC_T_TrilhaTraducao @IdTrilha" },
                pedidos.Select(p => p.Sql));
            // Every statement the event triggered must have been accepted by the stub.
            Assert.All(pedidos, p => Assert.Equal("recorded", p.Resultado));
            Assert.Equal(7L, pedidos[0]["IdTrilha"]);
            // The middle statement takes no parameters, so only the first and third are checked.
            Assert.Equal(7L, pedidos[2]["IdTrilha"]);
        }

        [Fact]
        public void Subtrilha_criada_ou_alterada_atualiza_traducao()
        {
            // Single also asserts that each event led to exactly one request.
            var criada = _servico.Envie(new SubtrilhaCriada { IdSubtrilha = 3 }).Single();
            var alterada = _servico.Envie(new SubtrilhaAlterada { IdSubtrilha = 4 }).Single();

            Assert.Equal("EXEC PROC_T_SubTrilhaTraducao @IdSubtrilha", criada.Sql);
            Assert.Equal(3L, criada["IdSubtrilha"]);
            Assert.Equal(4L, alterada["IdSubtrilha"]);
        }

        [Fact]
        public void ExcluirSubTrilha_calcula_progresso_antes_de_excluir()
        {
            var pedidos = _servico.Envie(new ExcluirSubTrilha { IdSubTrilha = 5 });

            // The progress calculation must come before the deletion; both get the same id.
            Assert.Equal(new[] { "EXEC PROC_Calcular_Progresso_Usuario @IdSubTrilha", "EXEC PROC_Excluir_SubTrilha @IdSubTrilha" }, pedidos.Select(p => p.Sql));
            Assert.All(pedidos, p => Assert.Equal(5L, p["IdSubTrilha"]));
        }

        [Fact]
        public void ConfiguracoesTrilhaMandatoriaAlterada_atualiza_traducao()
        {
            var pedido = _servico.Envie(new ConfiguracoesTrilhaMandatoriaAlteradaEvento { IdConfiguracao = 11 }).Single();

            Assert.Equal("EXEC PROC_T_ConfiguracoesTrilhaMandatoria @IdConfiguracao", pedido.Sql);
            Assert.Equal(11L, pedido["IdConfiguracao"]);
        }

        [Fact]
        public void OrgaoResponsavel_atualiza_traducao_numa_transacao_confirmada()
        {
            var pedidos = _servico.Envie(new OrgaoResponsavelCriadoOuAlterado { IdOrgaoResponsavel = 9 });

            var traducao = pedidos.Single(p => p.Sql == "EXEC PROC_T_OrgaoResponsavelTraducao @IdOrgaoResponsavel");
            Assert.Equal(9L, traducao["IdOrgaoResponsavel"]);
            // A non-null transaction id means the statement ran inside a transaction; the next
            // line requires a commit for that same id.
            Assert.NotNull(traducao.Transacao);
            Assert.Contains(pedidos, p => p.Tipo == "commit" && p.Transacao == traducao.Transacao);
        }
    }
}
