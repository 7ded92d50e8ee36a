// Stand-in for Topshelf (the Windows-service host), written from the calls in src/Program.cs.
// It runs the service in the console: constructs it, calls WhenStarted, waits for Ctrl+C or
// SIGTERM, then calls WhenStopped. The Windows-service settings (start mode, account, recovery,
// MSMQ dependency) are accepted and have no effect here.
using System;
using System.Threading;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        ServiceControlRequestFailed = 1067
    }

    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configureCallback)
        {
            var configurator = new HostConfigurator();
            configureCallback(configurator);
            // Command-line arguments are never read, so it always runs in the console. Topshelf
            // parses verbs such as install, uninstall and start to manage a Windows service.
            return configurator.RunInConsole();
        }
    }

    public class HostConfigurator
    {
        internal string ServiceName { get; set; }
        internal Func<bool> Start { get; set; }
        internal Action Stop { get; set; }

        internal TopshelfExitCode RunInConsole()
        {
            if (Start == null || !Start())
            {
                return TopshelfExitCode.ServiceControlRequestFailed;
            }

            Console.WriteLine("{0} started; Ctrl+C or SIGTERM stops it.", ServiceName);
            WaitForStopSignal();
            Console.WriteLine("{0} stopping.", ServiceName);
            Stop?.Invoke();
            return TopshelfExitCode.Ok;
        }

        /// <summary>
        /// Under Mono, SIGINT and SIGTERM are awaited through Mono.Posix's UnixSignal; elsewhere
        /// Ctrl+C is awaited through the console.
        /// </summary>
        private static void WaitForStopSignal()
        {
            var unixSignal = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            var signum = Type.GetType("Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (unixSignal != null && signum != null)
            {
                var signals = Array.CreateInstance(unixSignal, 2);
                signals.SetValue(Activator.CreateInstance(unixSignal, Enum.Parse(signum, "SIGINT")), 0);
                signals.SetValue(Activator.CreateInstance(unixSignal, Enum.Parse(signum, "SIGTERM")), 1);
                unixSignal.GetMethod("WaitAny", new[] { signals.GetType() }).Invoke(null, new object[] { signals });
                return;
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
        }
    }

    public class ServiceRecoveryConfigurator
    {
        public ServiceRecoveryConfigurator RestartService(int delayInMinutes)
        {
            // The delay is ignored and nothing restarts the process when it dies. Topshelf sets
            // Windows service recovery to restart the service after this many minutes.
            return this;
        }
    }

    public class ServiceConfigurator<T> where T : class
    {
        internal Func<T> Factory { get; private set; }
        internal Action<T> Started { get; private set; }
        internal Action<T> Stopped { get; private set; }

        public ServiceConfigurator<T> ConstructUsing(Func<T> factory)
        {
            Factory = factory;
            return this;
        }

        public ServiceConfigurator<T> WhenStarted(Action<T> start)
        {
            Started = start;
            return this;
        }

        public ServiceConfigurator<T> WhenStopped(Action<T> stop)
        {
            Stopped = stop;
            return this;
        }
    }

    public static class HostConfiguratorExtensions
    {
        public static HostConfigurator StartAutomatically(this HostConfigurator configurator)
        {
            return configurator;
        }

        public static HostConfigurator RunAsLocalSystem(this HostConfigurator configurator)
        {
            return configurator;
        }

        public static HostConfigurator DependsOnMsmq(this HostConfigurator configurator)
        {
            return configurator;
        }

        public static HostConfigurator SetServiceName(this HostConfigurator configurator, string name)
        {
            configurator.ServiceName = name;
            return configurator;
        }

        public static HostConfigurator SetDisplayName(this HostConfigurator configurator, string name)
        {
            return configurator;
        }

        public static HostConfigurator SetDescription(this HostConfigurator configurator, string description)
        {
            return configurator;
        }

        public static HostConfigurator EnableServiceRecovery(this HostConfigurator configurator, Action<ServiceRecoveryConfigurator> configure)
        {
            configure(new ServiceRecoveryConfigurator());
            return configurator;
        }

        public static HostConfigurator Service<T>(this HostConfigurator configurator, Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            T instance = null;
            configurator.Start = () =>
            {
                instance = service.Factory();
                service.Started?.Invoke(instance);
                return true;
            };
            configurator.Stop = () => service.Stopped?.Invoke(instance);
            return configurator;
        }
    }
}
