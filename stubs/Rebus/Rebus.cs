// Stand-in for Rebus 0.x, written from this program's calls (WindsorConfigurator, MessageService,
// HandleMessageBase, OrderedPipelineInspector). MSMQ is replaced by folder queues: a queue is a
// folder and a message is one JSON file written by Json.NET with "$type". The bus polls its input
// queue, resolves the handlers for the message's type and base types from the container, orders
// them through the configured inspector, calls Handle, deletes the file on success, and after
// maxRetries failed attempts moves it into the error queue folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Rebus.Configuration;

namespace Rebus
{
    public interface IHandleMessages
    {
    }

    public interface IHandleMessages<in TMessage> : IHandleMessages
    {
        void Handle(TMessage message);
    }

    /// <summary>
    /// IBus declares no members here, while Rebus's IBus has Send, Publish, Reply, Subscribe and
    /// more; holding and disposing the bus is all code can do with it.
    /// </summary>
    public interface IBus : IDisposable
    {
    }

    public interface IStartableBus
    {
        IBus Start();
    }

    public interface IInspectHandlerPipeline
    {
        IEnumerable<IHandleMessages> Filter(object message, IEnumerable<IHandleMessages> handlers);
    }

    public interface IContainerAdapter
    {
        IEnumerable<IHandleMessages<T>> GetHandlerInstancesFor<T>();
        void Release(IEnumerable handlerInstances);
        void SaveBusInstances(IBus bus);
    }

    internal class RebusBus : IStartableBus, IBus
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
        private static readonly MethodInfo GetHandlers = typeof(IContainerAdapter).GetMethod("GetHandlerInstancesFor");

        private readonly IContainerAdapter _adapter;
        private readonly IInspectHandlerPipeline _inspector;
        private readonly string _inputQueue;
        private readonly string _errorQueue;
        private readonly int _maxRetries;
        private readonly Action<string> _log;
        private readonly Dictionary<string, int> _failures = new Dictionary<string, int>();
        private readonly ManualResetEvent _stopping = new ManualResetEvent(false);
        private Thread _worker;

        internal RebusBus(IContainerAdapter adapter, IInspectHandlerPipeline inspector, string inputQueue, string errorQueue, int maxRetries, Action<string> log)
        {
            _adapter = adapter;
            _inspector = inspector;
            _inputQueue = Path.GetFullPath(inputQueue);
            _errorQueue = Path.GetFullPath(errorQueue);
            _maxRetries = maxRetries;
            _log = log;
        }

        public IBus Start()
        {
            Directory.CreateDirectory(_inputQueue);
            Directory.CreateDirectory(_errorQueue);
            _adapter.SaveBusInstances(this);
            _worker = new Thread(Poll) { IsBackground = true, Name = "Rebus worker" };
            _worker.Start();
            _log(string.Format("Bus started; consuming {0}", _inputQueue));
            return this;
        }

        private void Poll()
        {
            while (!_stopping.WaitOne(0))
            {
                // Messages are taken in ordinal file-name order, not in the order they were
                // queued, as they would be from an MSMQ queue.
                var files = Directory.GetFiles(_inputQueue, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToList();
                foreach (var file in files)
                {
                    if (_stopping.WaitOne(0))
                    {
                        return;
                    }
                    Receive(file);
                }
                _stopping.WaitOne(files.Count == 0 ? 200 : 0);
            }
        }

        private void Receive(string file)
        {
            try
            {
                var message = JsonConvert.DeserializeObject<object>(File.ReadAllText(file), Settings);
                Dispatch(message);
                File.Delete(file);
                _failures.Remove(file);
            }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null)
                {
                    e = e.InnerException;
                }
                int attempts;
                _failures.TryGetValue(file, out attempts);
                _failures[file] = ++attempts;
                _log(string.Format("Message {0} failed (attempt {1} of {2}): {3}", Path.GetFileName(file), attempts, _maxRetries, e));
                if (attempts >= _maxRetries)
                {
                    File.Move(file, Path.Combine(_errorQueue, Path.GetFileName(file)));
                    _failures.Remove(file);
                    _log(string.Format("Message {0} moved to the error queue {1}", Path.GetFileName(file), _errorQueue));
                }
            }
        }

        /// <summary>
        /// Every handler of the message's type, its base types and its interfaces is called, in the
        /// order the inspector gives.
        /// </summary>
        private void Dispatch(object message)
        {
            var handledAs = new List<KeyValuePair<IHandleMessages, Type>>();
            var types = new List<Type>();
            for (var type = message.GetType(); type != null; type = type.BaseType)
            {
                types.Add(type);
            }
            types.AddRange(message.GetType().GetInterfaces());

            var resolved = new List<object>();
            try
            {
                foreach (var type in types)
                {
                    foreach (IHandleMessages handler in (IEnumerable)GetHandlers.MakeGenericMethod(type).Invoke(_adapter, null))
                    {
                        handledAs.Add(new KeyValuePair<IHandleMessages, Type>(handler, type));
                        resolved.Add(handler);
                    }
                }

                var ordered = _inspector == null ? handledAs.Select(h => h.Key).Distinct() : _inspector.Filter(message, handledAs.Select(h => h.Key).Distinct().ToList());
                foreach (var handler in ordered.ToList())
                {
                    foreach (var type in handledAs.Where(h => ReferenceEquals(h.Key, handler)).Select(h => h.Value))
                    {
                        typeof(IHandleMessages<>).MakeGenericType(type).GetMethod("Handle").Invoke(handler, new[] { message });
                    }
                }
            }
            finally
            {
                _adapter.Release(resolved);
            }
        }

        public void Dispose()
        {
            if (_stopping.WaitOne(0))
            {
                return;
            }
            _stopping.Set();
            if (_worker != null && _worker != Thread.CurrentThread)
            {
                _worker.Join();
            }
            _log("Bus stopped");
        }
    }
}
