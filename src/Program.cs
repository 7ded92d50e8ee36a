/*
 * Runs the message consumer as a Windows service. Before hosting, it loads log4net settings from
 * the app config, builds a Windsor container from the installers in this assembly, runs
 * ServicoDeCache.Execute, and writes the configured web API URL into the Configuracao table
 * through Utilitario. Topshelf then resolves MessageService from the container at start. On stop,
 * it disposes the service's bus and then the container.
 */
using br.ixvanor.produto.core.dominio.ControleDeCache;
using br.ixvanor.produto.mensagens.consumidor.Servicos;
using Castle.Windsor;
using log4net.Config;
using Topshelf;

namespace br.ixvanor.produto.mensagens.consumidor
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            XmlConfigurator.Configure();

            var container = new WindsorContainer().Install(Castle.Windsor.Installer.FromAssembly.This());

            ServicoDeCache servicoDeCache = new ServicoDeCache();

            servicoDeCache.Execute();

            Utilitario utilitario = new Utilitario();

            utilitario.ConfiguraUrlWebAPI();

            HostFactory.Run(c =>
            {
                c.StartAutomatically();
                c.RunAsLocalSystem();
                c.SetServiceName("IxvaNorServiceBus");
                c.SetDisplayName("E-Guru ServiceBus");
                c.SetDescription("Serviço para consumir mensagens da fila");

                // After a failure the service manager restarts the service with a one-minute
                // delay.
                c.EnableServiceRecovery(cfg => cfg.RestartService(1));

                c.Service<MessageService>(s =>
                {
                    s.ConstructUsing(() => container.Resolve<MessageService>());

                    s.WhenStarted(p => p.Start());
                    s.WhenStopped(p =>
                    {
                        p.Stop();
                        container.Dispose();
                    });
                });

                c.DependsOnMsmq();
            });
        }
    }
}
