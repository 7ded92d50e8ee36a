/*
 * Sorts the handlers Rebus will run for a message by their OrderHandleAttribute value, lowest
 * first.
 */
using br.ixvanor.produto.core.infra.Extensions;
using Rebus;
using System.Collections.Generic;
using System.Linq;

namespace br.ixvanor.produto.mensagens.consumidor.Common
{
    public class OrderedPipelineInspector : IInspectHandlerPipeline
    {
        public IEnumerable<IHandleMessages> Filter(object message, IEnumerable<IHandleMessages> handlers)
        {
            // Handlers without the attribute count as 0. OrderBy is stable, so equal orders keep
            // their incoming sequence.
            return handlers
                   .Select(c => new { handle = c, order = c.GetAttribute<OrderHandleAttribute>()?.Order ?? 0 })
                   .OrderBy(c => c.order)
                   .Select(c => c.handle);
        }
    }
}
