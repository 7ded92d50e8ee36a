// Stand-in for Rebus 0.x configuration (see Rebus.cs): the fluent chain that WindsorConfigurator
// calls, the "rebus" app config section, the log4net logging and the queue transport (folders in
// place of MSMQ), and the Castle Windsor container adapter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Rebus.Configuration
{
    public static class Configure
    {
        public static RebusConfigurerWithLogging With(IContainerAdapter adapter)
        {
            return new RebusConfigurerWithLogging(adapter);
        }
    }

    public class RebusConfigurer
    {
        internal readonly IContainerAdapter Adapter;
        internal readonly LoggingConfigurer LoggingConfigurer = new LoggingConfigurer();
        internal readonly PipelineInspectorConfigurer PipelineInspectorConfigurer = new PipelineInspectorConfigurer();
        internal readonly RebusTransportConfigurer TransportConfigurer = new RebusTransportConfigurer();

        internal RebusConfigurer(IContainerAdapter adapter)
        {
            Adapter = adapter;
        }

        public RebusConfigurer SpecifyOrderOfHandlers(Action<PipelineInspectorConfigurer> configurer)
        {
            configurer(PipelineInspectorConfigurer);
            return this;
        }

        public RebusConfigurer Transport(Action<RebusTransportConfigurer> configurer)
        {
            configurer(TransportConfigurer);
            return this;
        }

        public RebusConfigurer MessageOwnership(Action<RebusRoutingConfigurer> configurer)
        {
            // The routing configurer here is empty, and FromRebusConfigurationSection only loads
            // the section, throwing when it is absent. Rebus reads the endpoint mappings from that
            // section, which this stub never does.
            configurer(new RebusRoutingConfigurer());
            return this;
        }

        public IStartableBus CreateBus()
        {
            if (TransportConfigurer.InputQueue == null)
            {
                throw new ConfigurationErrorsException("No transport was configured: the bus has no input queue");
            }
            return new RebusBus(Adapter, PipelineInspectorConfigurer.Inspector, TransportConfigurer.InputQueue,
                TransportConfigurer.ErrorQueue, TransportConfigurer.MaxRetries, LoggingConfigurer.Log);
        }
    }

    public class RebusConfigurerWithLogging : RebusConfigurer
    {
        internal RebusConfigurerWithLogging(IContainerAdapter adapter) : base(adapter)
        {
        }

        public RebusConfigurer Logging(Action<LoggingConfigurer> configurer)
        {
            configurer(LoggingConfigurer);
            return this;
        }
    }

    public class LoggingConfigurer
    {
        internal Action<string> Log = Console.WriteLine;
    }

    public class PipelineInspectorConfigurer
    {
        internal IInspectHandlerPipeline Inspector { get; private set; }

        public void Use(IInspectHandlerPipeline inspector)
        {
            Inspector = inspector;
        }
    }

    public class RebusTransportConfigurer
    {
        internal string InputQueue { get; set; }
        internal string ErrorQueue { get; set; }
        internal int MaxRetries { get; set; }
    }

    /// <summary>
    /// Message ownership only matters for sending, which this program does not do.
    /// </summary>
    public class RebusRoutingConfigurer
    {
    }

    public static class RebusRoutingConfigurerExtensions
    {
        public static void FromRebusConfigurationSection(this RebusRoutingConfigurer configurer)
        {
            RebusConfigurationSection.Load();
        }
    }

    /// <summary>
    /// The "rebus" section: &lt;rebus inputQueue="..." errorQueue="..." maxRetries="5" /&gt;.
    /// Queue names are folders, relative to the working directory unless rooted.
    /// </summary>
    public class RebusConfigurationSection : ConfigurationSection
    {
        [ConfigurationProperty("inputQueue", IsRequired = true)]
        public string InputQueue
        {
            get { return (string)this["inputQueue"]; }
            set { this["inputQueue"] = value; }
        }

        [ConfigurationProperty("errorQueue", DefaultValue = "error")]
        public string ErrorQueue
        {
            get { return (string)this["errorQueue"]; }
            set { this["errorQueue"] = value; }
        }

        [ConfigurationProperty("maxRetries", DefaultValue = 5)]
        public int MaxRetries
        {
            get { return (int)this["maxRetries"]; }
            set { this["maxRetries"] = value; }
        }

        internal static RebusConfigurationSection Load()
        {
            var section = ConfigurationManager.GetSection("rebus") as RebusConfigurationSection;
            if (section == null)
            {
                throw new ConfigurationErrorsException("The app config has no <rebus> section");
            }
            return section;
        }
    }
}

namespace Rebus.Log4Net
{
    using log4net;
    using Rebus.Configuration;

    public static class Log4NetLoggingExtension
    {
        public static void Log4Net(this LoggingConfigurer configurer)
        {
            var log = LogManager.GetLogger(typeof(IBus));
            // Every bus message, failures included, goes at Info to one logger named after IBus.
            // Rebus's log4net support instead logs through a logger per type, at each message's
            // own level.
            configurer.Log = message => log.Info(message);
        }
    }
}

namespace Rebus.Transports.Msmq
{
    using Rebus.Configuration;

    public static class MsmqConfigurationExtension
    {
        public static void UseMsmqAndGetInputQueueNameFromAppConfig(this RebusTransportConfigurer configurer)
        {
            var section = RebusConfigurationSection.Load();
            configurer.InputQueue = section.InputQueue;
            configurer.ErrorQueue = section.ErrorQueue;
            configurer.MaxRetries = section.MaxRetries;
        }
    }
}

namespace Rebus.Castle.Windsor
{
    public class WindsorContainerAdapter : IContainerAdapter
    {
        private readonly IWindsorContainer _container;

        public WindsorContainerAdapter(IWindsorContainer container)
        {
            _container = container;
        }

        public IEnumerable<IHandleMessages<T>> GetHandlerInstancesFor<T>()
        {
            return _container.ResolveAll<IHandleMessages<T>>();
        }

        public void Release(IEnumerable handlerInstances)
        {
            foreach (var handler in handlerInstances)
            {
                _container.Release(handler);
            }
        }

        /// <summary>
        /// Registers the bus so that components such as MessageService can take IBus.
        /// </summary>
        public void SaveBusInstances(IBus bus)
        {
            _container.Register(Component.For<IBus>().Instance(bus).Named("bus").LifestyleSingleton());
        }
    }
}
