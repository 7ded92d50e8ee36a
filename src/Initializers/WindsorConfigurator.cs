/*
 * Sets up the Windsor container and then starts the Rebus message bus on top of it, all within
 * Install. Security and connection-string components are registered by hand, and message handlers
 * and the other assembly classes by convention. Every registration is transient, so each
 * resolution builds a new instance.
 */
using br.ixvanor.produto.core.dominio.Core.Infra;
using br.ixvanor.produto.core.infra.Criptografia;
using br.ixvanor.produto.mensagens.consumidor.Common;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.mensagens.consumidor.DataAccess.Contracts;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Rebus;
using Rebus.Castle.Windsor;
using Rebus.Configuration;
using Rebus.Log4Net;
using Rebus.Transports.Msmq;

namespace br.ixvanor.produto.mensagens.consumidor.Initializers
{
    public class WindsorConfigurator : IWindsorInstaller
    {
        /// <summary>
        /// IConnectionStringProvider gets connectionStringName set to default, the same entry
        /// Configuracao.StringDeConexao reads. Every class of this assembly implementing
        /// IHandleMessages is exposed under all its interfaces, and all other assembly classes
        /// under their default interfaces.
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            //Registrando componentes de segurança, criptografia, etc.
            container.Register(
                Component.For<ICriptografia>().ImplementedBy<Criptografia>().LifestyleTransient()
            );

            //Registrando componentes de acesso ao banco de dados
            container.Register(
                Component.For<IConnectionStringProvider>().ImplementedBy<ConnectionStringProvider>()
                    .DependsOn(Dependency.OnValue("connectionStringName", "default")).LifestyleTransient()
            );

            //Registrando handlers (consumidores de mensagens)
            container.Register(
                Classes.FromThisAssembly().BasedOn<IHandleMessages>()
                    .WithService.AllInterfaces().LifestyleTransient()
            );

            //Registrar os serviços da aplicação
            container.Register(
                Classes.FromThisAssembly()
                    .Pick()
                    .WithService.DefaultInterfaces()
                    .LifestyleTransient()
            );

            // The bus is created and started only after all registrations, so handlers are already
            // in the container when messages can first arrive. It uses log4net logging, an ordered
            // handler pipeline, an MSMQ transport whose input queue name comes from app config,
            // and message ownership from the Rebus configuration section.
            Configure.With(new WindsorContainerAdapter(container))
                .Logging(c => c.Log4Net())
                .SpecifyOrderOfHandlers(c => c.Use(new OrderedPipelineInspector()))
                .Transport(c => c.UseMsmqAndGetInputQueueNameFromAppConfig())
                .MessageOwnership(c => c.FromRebusConfigurationSection())
                .CreateBus()
                .Start();
        }
    }
}
