using Rebus;

namespace br.ixvanor.produto.mensagens.consumidor
{
    /// <summary>
    /// Classe que começa o bus da topshelf
    /// </summary>
    public class MessageService
    {
        /// <summary>
        /// Only Stop touches the bus; Start does nothing because the container builds the bus ready
        /// to consume when it resolves this class.
        /// </summary>
        private readonly IBus _bus;

        /// <summary>
        /// Construtor que possui como parametro o bus a ser iniciado
        /// </summary>
        /// <param name="bus"></param>
        public MessageService(IBus bus)
        {
            _bus = bus;
        }

        /// <summary>
        /// Método que inicia a operação do serviço
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// Método que para a operação do serviço
        /// </summary>
        public void Stop()
        {
            // Disposing the bus stops message handling; the container is disposed only after this
            // call returns.
            _bus.Dispose();
        }
    }
}
