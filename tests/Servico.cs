/*
 * Test fixture that brings up a throwaway copy of the message consumer and its surroundings. It
 * finds the repository root and creates a unique temp folder. It then starts two Python stub
 * servers: one answers SqlConnection requests against a SQLite file built from schema.sql, the
 * other plays the Web API, and each writes a JSON-lines journal. Next it writes an app config
 * pointing at both and at this run's queue folders, and starts the service in a separate AppDomain
 * through Anfitriao. Tests seed and inspect data with Execute, Consulte and Modulos, and call
 * Envie to push a message and get back the journaled requests it caused; Dispose tears everything
 * down in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using br.ixvanor.produto.core.dominio.ControleDeCache;
using br.ixvanor.produto.mensagens.consumidor.DataAccess;
using br.ixvanor.produto.mensagens.consumidor.Initializers;
using br.ixvanor.produto.mensagens.consumidor.Servicos;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Dapper;
using log4net.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace br.ixvanor.produto.mensagens.consumidor.Tests
{
    /// <summary>
    /// The SQL Server stand-in on a free port, then the service wired as Program does it: log4net,
    /// the Windsor container with its installer (which starts the bus on its folder queue), the
    /// cache refresh and the Web API URL update.
    /// </summary>
    public sealed class Servico : IDisposable
    {
        /// <summary>
        /// TypeNameHandling.Objects makes Json.NET write each object's .NET type in a $type
        /// property, so the reading side can rebuild the concrete message class rather than a bare
        /// JSON object.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects };
        private readonly Process _sqlServer;
        private readonly Process _webApi;
        /// <summary>
        /// Not readonly because Dispose sets it to null after unloading, which makes a second
        /// Dispose skip it.
        /// </summary>
        private AppDomain _dominio;
        /// <summary>
        /// Proxy to the Anfitriao living in _dominio; every call on it runs in that domain.
        /// </summary>
        private Anfitriao _anfitriao;
        /// <summary>
        /// Folder the bus reads messages from; written into the rebus inputQueue attribute by
        /// Configuracao.
        /// </summary>
        private readonly string _fila;
        private readonly string _filaDeErro;
        /// <summary>
        /// JSON-lines file the SQL stub appends to, one object per request; Pedidos parses it.
        /// </summary>
        private readonly string _journal;
        private readonly string _journalWebApi;

        /// <summary>
        /// Directory that contains stubs/SqlServer/server.py, found by walking up from the test
        /// binaries.
        /// </summary>
        public string Raiz { get; }
        public string Pasta { get; }
        public string StringDeConexao { get; }
        public string UrlWebApi { get; }

        public Servico()
        {
            // Walks up one directory at a time from the output folder. If no ancestor contains the
            // stub, the walk reaches the filesystem root, GetDirectoryName returns null, and the
            // next Path.Combine throws.
            Raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(Raiz, "stubs", "SqlServer", "server.py")))
            {
                Raiz = Path.GetDirectoryName(Raiz.TrimEnd(Path.DirectorySeparatorChar));
            }
            // A fresh GUID-named folder per fixture instance, so queues, journals, the SQLite file
            // and upload folders never mix between runs.
            Pasta = Path.Combine(Path.GetTempPath(), "consumidor-testes-" + Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(Pasta);
            _fila = Path.Combine(Pasta, "fila");
            _filaDeErro = Path.Combine(Pasta, "fila.erro");
            _journal = Path.Combine(Pasta, "journal.jsonl");
            _journalWebApi = Path.Combine(Pasta, "webapi.jsonl");

            // Stub arguments, in order: port, SQLite database file, journal path, schema script to
            // load.
            var porta = PortaLivre();
            _sqlServer = Inicie("SqlServer", string.Format("{0} \"{1}\" \"{2}\" \"{3}\"", porta, Path.Combine(Pasta, "produto.sqlite"), _journal,
                Path.Combine(Raiz, "src", "Database", "schema.sql")));
            var portaWebApi = PortaLivre();
            // The client id and secret passed here are the same constants Configuracao writes into
            // the service's settings.
            _webApi = Inicie("WebApi", string.Format("{0} {1} {2} \"{3}\"", portaWebApi, ClienteWebApi, SegredoWebApi, _journalWebApi));
            UrlWebApi = string.Format("http://127.0.0.1:{0}/", portaWebApi);

            StringDeConexao = string.Format("Data Source=127.0.0.1,{0};Initial Catalog=produto;User ID=consumidor;Password=consumidor", porta);
            // StringDeConexao and UrlWebApi must already be set at this point, because
            // Configuracao copies both into the config file it returns.
            try
            {
                // A separate AppDomain is what lets the service read its own generated config
                // file; the test domain keeps its original one.
                _dominio = AppDomain.CreateDomain("servico", null, new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                    ConfigurationFile = Configuracao()
                });
                // Anfitriao derives from MarshalByRefObject, so the unwrapped result is a proxy
                // rather than a copy.
                _anfitriao = (Anfitriao)_dominio.CreateInstanceAndUnwrap(typeof(Anfitriao).Assembly.FullName, typeof(Anfitriao).FullName);
                _anfitriao.Inicie();
            }
            catch
            {
                // A constructor that throws leaves no instance for xUnit to dispose, so this
                // Dispose is what stops whatever already started before the exception is rethrown.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Shared by the WebApi stub arguments and the WebApiClientId setting so the service's
        /// credentials match what the stub expects.
        /// </summary>
        private const string ClienteWebApi = "consumidor-testes";
        private const string SegredoWebApi = "segredo-testes";

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused loopback port. The listener is closed
        /// right away so the stub can bind that same port.
        /// </summary>
        private static int PortaLivre()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var porta = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return porta;
        }

        /// <summary>
        /// Starts stubs/NAME/server.py and waits until it says it is ready.
        /// </summary>
        private Process Inicie(string standIn, string argumentos)
        {
            // The stub script path is quoted because Raiz may contain spaces; argumentos is
            // appended as given.
            var processo = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1}", Path.Combine(Raiz, "stubs", standIn, "server.py"), argumentos))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Standard error is drained asynchronously into an empty handler so the child never
            // stalls on a full stderr pipe.
            processo.ErrorDataReceived += (sender, e) => { };
            processo.BeginErrorReadLine();
            string linha;
            // Reads stdout line by line until the stub prints "ready". ReadLine returns null when
            // the process closes stdout, which means it exited before getting ready.
            while ((linha = processo.StandardOutput.ReadLine()) != "ready")
            {
                if (linha == null)
                {
                    throw new InvalidOperationException("The " + standIn + " stand-in did not start");
                }
            }
            return processo;
        }

        /// <summary>
        /// The tests' app config with the stand-in's port and this run's queue folders.
        /// </summary>
        private string Configuracao()
        {
            // Starts from the test assembly's own app config. Each Element call below expects
            // connectionStrings/add, rebus and appSettings to exist, and the UrlWebApi lookup
            // throws unless exactly one such key is present.
            var config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // Only the first add under connectionStrings is retargeted.
            config.Root.Element("connectionStrings").Element("add").SetAttributeValue("connectionString", StringDeConexao);
            config.Root.Element("rebus").SetAttributeValue("inputQueue", _fila);
            config.Root.Element("rebus").SetAttributeValue("errorQueue", _filaDeErro);
            var appSettings = config.Root.Element("appSettings");
            // Each of these folders is created under Pasta; CreateDirectory returns a
            // DirectoryInfo whose FullName is the absolute path stored as the setting.
            foreach (var pasta in new[] { "DiretorioUploadPlanilhaRegraPublico", "DiretorioLogsRegrasPublico", "DiretorioUploadPlanilhaImportacaoUsuario", "DiretorioLogsImportacaoUsuario" })
            {
                appSettings.Add(new XElement("add", new XAttribute("key", pasta), new XAttribute("value", Directory.CreateDirectory(Path.Combine(Pasta, pasta)).FullName)));
            }
            appSettings.Add(new XElement("add", new XAttribute("key", "TemplateLogInconsistencia"), new XAttribute("value", Path.Combine(Raiz, "src", "Templates", "LogInconsistencia.xlsx"))));
            // The Web API stand-in, with the service's own batch size.
            appSettings.Elements("add").Single(e => (string)e.Attribute("key") == "UrlWebApi").SetAttributeValue("value", UrlWebApi);
            // These keys are appended as new add elements rather than replacing existing ones.
            foreach (var ajuste in new Dictionary<string, string>
            {
                { "WebApiClientId", ClienteWebApi }, { "WebApiClientSecret", SegredoWebApi }, { "TimeOutWebApi", "1" }, { "QuantidadeDeRegistrosPorEnvio", "100" },
                { "DiretorioLogRetorno", Directory.CreateDirectory(Path.Combine(Pasta, "DiretorioLogRetorno")).FullName },
                { "TemplateLogInconsistenciaErro", Path.Combine(Raiz, "src", "Templates", "LogInconsistenciaErro.xlsx") }
            })
            {
                appSettings.Add(new XElement("add", new XAttribute("key", ajuste.Key), new XAttribute("value", ajuste.Value)));
            }
            // Saved inside Pasta so it goes away with the rest of the run's files, and the path
            // goes into AppDomainSetup.ConfigurationFile.
            var caminho = Path.Combine(Pasta, "servico.config");
            config.Save(caminho);
            return caminho;
        }

        /// <summary>
        /// Drops the message into the input queue, waits until the bus has taken it, and returns
        /// the requests that reached the stand-in meanwhile. Fails when the message ends in the
        /// error queue.
        /// </summary>
        public List<Pedido> Envie(object mensagem)
        {
            // The journal only grows, so counting its entries first lets the method return just
            // the requests this message caused.
            var antes = Pedidos().Count;
            // The UTC timestamp plus GUID gives a unique file name, and the same name is later
            // looked up in the error queue.
            var nome = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("n") + ".json";
            // Written under Pasta first and then moved into the queue folder. Both are on the same
            // volume, so the move is a rename and the bus never sees a half-written file.
            var temporario = Path.Combine(Pasta, nome + ".tmp");
            File.WriteAllText(temporario, JsonConvert.SerializeObject(mensagem, Json));
            File.Move(temporario, Path.Combine(_fila, nome));

            // Polls every 50 ms for up to 60 seconds; the message counts as taken once its file
            // has left the input folder.
            var limite = DateTime.UtcNow.AddSeconds(60);
            while (File.Exists(Path.Combine(_fila, nome)))
            {
                Assert.True(DateTime.UtcNow < limite, "The bus did not take " + mensagem.GetType().Name);
                Thread.Sleep(50);
            }
            // A message the bus could not handle is looked up in the error folder under the same
            // file name.
            Assert.False(File.Exists(Path.Combine(_filaDeErro, nome)), mensagem.GetType().Name + " ended in the error queue");
            return Pedidos().Skip(antes).ToList();
        }

        /// <summary>
        /// Lists the modules in the Versions table and makes the service read them again, as a
        /// restart would.
        /// </summary>
        public void Modulos(params string[] modulos)
        {
            // Replaces the whole Versions table, so calling with no arguments leaves the service
            // with no modules.
            Execute("DELETE FROM Versions");
            foreach (var modulo in modulos)
            {
                Execute("INSERT INTO Versions (Module) VALUES (@modulo)", new { modulo });
            }
            // Without clearing the cached list, the service would keep using whatever modules it
            // read first.
            _anfitriao.EsquecaModulos();
        }

        public List<Pedido> Pedidos()
        {
            // FileShare.ReadWrite lets this read while the stub still holds the journal open for
            // appending. FileMode.Open throws if the stub never created the file.
            using (var stream = new FileStream(_journal, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // Splitting on '\n' leaves an empty last piece after the trailing newline; blank
                // pieces are dropped before parsing.
                return reader.ReadToEnd().Split('\n').Where(l => l.Trim().Length > 0).Select(l => new Pedido(JObject.Parse(l))).ToList();
            }
        }

        /// <summary>
        /// The Web API stand-in's journal: one object per request (method, path, status, body).
        /// </summary>
        public List<JObject> PedidosDaWebApi()
        {
            // OpenOrCreate, unlike Pedidos, gives an empty list when the Web API stub has not
            // written anything yet.
            using (var stream = new FileStream(_journalWebApi, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd().Split('\n').Where(l => l.Trim().Length > 0).Select(JObject.Parse).ToList();
            }
        }

        /// <summary>
        /// Opens a new connection per call and returns Dapper's affected-row count; param supplies
        /// the @-named values.
        /// </summary>
        public int Execute(string sql, object param = null)
        {
            using (var conexao = new SqlConnection(StringDeConexao))
            {
                return conexao.Execute(sql, param);
            }
        }

        /// <summary>
        /// Materialises the rows with ToList before the connection is disposed.
        /// </summary>
        public List<T> Consulte<T>(string sql, object param = null)
        {
            using (var conexao = new SqlConnection(StringDeConexao))
            {
                return conexao.Query<T>(sql, param).ToList();
            }
        }

        /// <summary>
        /// Order matters: the bus is stopped inside its domain before the domain is unloaded, and
        /// the stub processes go last. Each field is nulled or checked so repeated calls do nothing
        /// extra.
        /// </summary>
        public void Dispose()
        {
            if (_anfitriao != null)
            {
                _anfitriao.Pare();
                _anfitriao = null;
            }
            if (_dominio != null)
            {
                AppDomain.Unload(_dominio);
                _dominio = null;
            }
            // Null entries appear when a stub was never started.
            foreach (var processo in new[] { _sqlServer, _webApi }.Where(p => p != null))
            {
                if (!processo.HasExited)
                {
                    // A process that has already exited is skipped, because calling Kill on it
                    // throws.
                    processo.Kill();
                }
                // Waits so the process has fully exited before Dispose returns.
                processo.WaitForExit();
            }
        }
    }

    /// <summary>
    /// Runs in the service's own app domain, which reads the app config that the harness wrote,
    /// and starts the service as Program does.
    /// </summary>
    public class Anfitriao : MarshalByRefObject
    {
        /// <summary>
        /// Created by Inicie and disposed by Pare; Pare before Inicie would throw on the null
        /// container.
        /// </summary>
        private IWindsorContainer _container;

        public void Inicie()
        {
            // With no arguments, log4net reads its settings from this domain's app config, which
            // is the generated file.
            XmlConfigurator.Configure();
            _container = new WindsorContainer().Install(FromAssembly.Containing<WindsorConfigurator>());
            // The cache refresh and Web API URL update run before the bus starts, so messages are
            // only handled after both steps.
            new ServicoDeCache().Execute();
            new Utilitario().ConfiguraUrlWebAPI();
            _container.Resolve<MessageService>().Start();
        }

        public void EsquecaModulos()
        {
            // Clears the private static _modulos field of ModulosDAO so the next read goes back to
            // the Versions table. If that field is renamed, GetField returns null and this line
            // throws.
            typeof(ModulosDAO).GetField("_modulos", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        public void Pare()
        {
            // The bus is stopped before the container that owns it is disposed.
            _container.Resolve<MessageService>().Stop();
            _container.Dispose();
        }
    }

    /// <summary>
    /// One request in the stand-in's journal.
    /// </summary>
    public class Pedido
    {
        public Pedido(JObject linha)
        {
            // The tests check kinds such as "rpc", "begin", "commit" and "bulk", and outcomes such
            // as "recorded", "ran" and "error".
            Tipo = (string)linha["kind"];
            Sql = (string)linha["sql"];
            // Transaction id shared by a begin, its statements and its commit; null when the
            // request ran outside a transaction.
            Transacao = (string)linha["tran"];
            Resultado = (string)linha["outcome"];
            // Case-insensitive keys, so p["idtrilha"] and p["IdTrilha"] find the same parameter.
            Parametros = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // A line with no params array yields an empty dictionary.
            foreach (var parametro in (JArray)linha["params"] ?? new JArray())
            {
                // The leading @ is removed so tests index by bare name. Json.NET reads JSON
                // integers as Int64, which is why tests compare against 7L rather than 7. A
                // repeated name keeps the last value.
                Parametros[((string)parametro["name"]).TrimStart('@')] = ((JValue)parametro["value"]).Value;
            }
        }

        public string Tipo { get; }
        public string Sql { get; }
        public string Transacao { get; }
        public string Resultado { get; }
        public Dictionary<string, object> Parametros { get; }

        /// <summary>
        /// Throws KeyNotFoundException for a parameter the request did not carry.
        /// </summary>
        public object this[string parametro] => Parametros[parametro];

        public override string ToString()
        {
            // Readable form for assertion messages, e.g. "EXEC X @IdTrilha=7, @IdCurso=NULL".
            return Sql + " " + string.Join(", ", Parametros.Select(p => "@" + p.Key + "=" + (p.Value ?? "NULL")));
        }
    }

    /// <summary>
    /// Every test class marked [Collection("Servico")] shares one Servico, built once and disposed
    /// after the last test; xUnit runs tests within one collection one at a time, so Envie's
    /// before/after journal counts do not interleave.
    /// </summary>
    [CollectionDefinition("Servico")]
    public class ServicoCollection : ICollectionFixture<Servico>
    {
    }
}
