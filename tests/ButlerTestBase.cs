/*
 * Shared base for the butler tests. It gives each test its own folder and settings file, starts
 * in-process job servers on loopback ports, and builds butlers with a console log. The butler
 * reads the settings file when it is constructed, so WriteSettings must run before CreateButler or
 * StartButler. Every butler and server made through these helpers is recorded, and Dispose stops
 * the butlers and then the servers, even after a failed assertion.
 */
using ALNEVIO.JaldaVia.Framework.Infrastructure;
using Newtonsoft.Json.Linq;
using PriroRia.Data;
using PriroRia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity;
using Xunit;

// The tests share the exported settings file of the common application data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALNEVIO.JaldaVia.Butler.Tests
{
    /// <summary>
    /// Butlers joined as Program.Main joins them, each test with a settings file in a folder of its own,
    /// and job server stand-ins on free loopback ports.
    /// </summary>
    public abstract class ButlerTestBase : IDisposable
    {
        private readonly List<RSButler> _butlers = new List<RSButler>();
        private readonly List<JobServer.JobServer> _servers = new List<JobServer.JobServer>();

        /// <summary>
        /// This is evaluated once per instance, and xUnit makes a new instance for each test, so
        /// every test gets a fresh GUID-named folder.
        /// </summary>
        protected string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RSButlerTests", Guid.NewGuid().ToString())).FullName;

        protected string SettingsPath => Path.Combine(Folder, "settings.xml");

        /// <summary>
        /// Binding port 0 lets the system pick a free loopback port, which is read back and
        /// released for the job server to take. The returned URL ends in "/", which Items relies on
        /// when it appends "items".
        /// </summary>
        protected static string NewServerUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/999999/api/data/";
        }

        protected void StartServer(string url, string movedTo = null)
        {
            var server = new JobServer.JobServer(url, movedTo);
            server.Start();
            _servers.Add(server);
        }

        protected void WriteSettings(string jobServerUrl, Action<ButlerSettings> change = null)
        {
            // The test's fields are set first. The change callback runs after them, so a test can
            // override them too, and it runs before Save, so its edits are written.
            var settings = (ButlerSettings)ButlerSettings.Load(SettingsPath);
            settings.JobServerUrl = jobServerUrl;
            settings.WorkingDirectory = Folder;
            settings.CheckForJobDelay = 0;
            settings.TryConnectButlerDelay = 0;
            change?.Invoke(settings);
            settings.Save();
        }

        protected RSButler CreateButler()
        {
            var log = new ConsoleLog { ShowInformation = true };
            ALNEVIO.JaldaVia.Framework.UI.Model.Environment.Current.Log = log;
            var container = new UnityContainer();
            container.RegisterInstance<ILog>(log);
            var butler = new RSButler(container, log, ButlerSettings.Load(SettingsPath));
            _butlers.Add(butler);
            return butler;
        }

        protected RSButler StartButler()
        {
            var butler = CreateButler();
            butler.Initialize();
            butler.Start();
            return butler;
        }

        protected static JArray Items(string url)
        {
            return JArray.Parse(new WebClient().DownloadString(url + "items"));
        }

        /// <summary>
        /// Polls every 200 ms for up to 30 seconds. A result equal to default(T) means "not yet",
        /// so a Func&lt;bool&gt; waits for true and a reference result waits for non-null. The
        /// first other value is returned; if none comes, a TimeoutException is thrown.
        /// </summary>
        protected static T WaitFor<T>(Func<T> find)
        {
            for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(200))
            {
                var found = find();
                if (!Equals(found, default(T))) return found;
            }
            throw new TimeoutException();
        }

        public void Dispose()
        {
            _butlers.ForEach(butler => butler.Stop());
            _servers.ForEach(server => server.Stop());
        }
    }
}
