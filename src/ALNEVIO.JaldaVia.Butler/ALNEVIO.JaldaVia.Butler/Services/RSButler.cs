/*
 * Owns the butler's lifecycle state and wires its services together. Initialize stamps the
 * version, imports exported settings once, registers services in the Unity container, builds the
 * JobExecuteService and sets logging metadata. Start and Stop do nothing until Initialize has
 * completed. State is changed here and by the job service through the internal setter, and each
 * actual change raises OnStateChange. The watchdog's enabled flag is persisted in settings,
 * separately from whether the watchdog is running.
 */
using ALNEVIO.JaldaVia.Butler.Services;
using ALNEVIO.JaldaVia.Framework;
using ALNEVIO.JaldaVia.Framework.Infrastructure;
using ALNEVIO.JaldaVia.Framework.Infrastructure.Threading;
using ALNEVIO.JaldaVia.Framework.Scripting;
using ALNEVIO.JaldaVia.Framework.UI.ViewModel;
using ALNEVIO.JaldaVia.Framework.Workflow;
using ALNEVIO.JaldaVia.Framework.Workflow.ComponentModel;
using PriroRia.Data;
using PriroRia.Services;
using Unity;
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace PriroRia.Services
{
    public class RSButler
    {
        public delegate void StatusChangeEvent();
        public event StatusChangeEvent OnStateChange;


        public ButlerState State
        {
            get
            {
                return _currentState;
            }
            // Setting the current value again does nothing. Otherwise the change is logged and
            // OnStateChange is raised synchronously on the setting thread, which may be the job
            // loop's background thread.
            internal set
            {
                if (value != _currentState)
                {
                    _log.Information("State changed: " + value.ToString(), "State");
                        _currentState = value;
                        OnStateChange?.Invoke();
                }
            }
        }

        private ButlerState _currentState = ButlerState.Uninitialised;
        private bool _initialized = false;



        public RSButler(IUnityContainer container, ILog log, IButlerSettings settings)
        {
            _container = container;
            _log = log;

            _log.ShowInformation = true;
            _watchdog = new ALNEVIO.JaldaVia.Butler.Services.WatchdogService(log);
            Settings = settings;

            // This sets the protocol for the whole process, not only for this service's
            // connections.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (Settings.ForwardProxyCredentials) WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
        }

        private IUnityContainer _container;

        private ILog _log;
        private JobExecuteService _jobExecutorService;
        private ALNEVIO.JaldaVia.Butler.Services.WatchdogService _watchdog;
        private string _settingsPath;

        public IButlerSettings Settings { get; }

        public void Initialize(bool disableImportSettings = false)
        {
            _log.Information("Initializing", "Initialize");

            Settings.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Settings.Save();

            if (!disableImportSettings)
            {
                // Only the installation, server URL and terminal type are copied from the export.
                // The settings are then saved and the file is deleted, so the import runs once.
                string importFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExportedButlerSettings.xml");
                if (System.IO.File.Exists(importFilePath))
                {
                    _log.Information("Importing settings", "Initialize");
                    var imported = ButlerSettings.Load(importFilePath);
                    Settings.Installation = imported.Installation;
                    Settings.JobServerUrl = imported.JobServerUrl;
                    Settings.TerminalType = imported.TerminalType;
                    Settings.Save();
                    System.IO.File.Delete(importFilePath);
                }
            }

            // Each service is registered only if it is absent, so a caller can supply its own
            // beforehand. The executor is registered after the services it resolves, and ILog must
            // already be in the container.
            if (!_container.IsRegistered<IDispatcherHelper>()) _container.RegisterInstance(typeof(IDispatcherHelper), new DispatcherHelper());
            if (!_container.IsRegistered<IPythonHost>())  _container.RegisterInstance(typeof(IPythonHost), new PythonHost());
            if (!_container.IsRegistered<ITypeResolver>()) _container.RegisterInstance(typeof(ITypeResolver), new TypeResolver());
            if (!_container.IsRegistered<IButlerDataService>()) _container.RegisterInstance(typeof(IComponentFactory), new ComponentFactory(_container) );
            if (!_container.IsRegistered<IExecutor>()) _container.RegisterInstance(typeof(IExecutor), new Executor(_container,
                _container.Resolve<IPythonHost>(), 
                _container.Resolve<IComponentFactory>(),
                _container.Resolve<ILog>(),
                _container.Resolve<IDispatcherHelper>()));

            // These two are registered unconditionally, replacing any earlier registration, and
            // the data service is built from these Settings.
            _container.RegisterInstance(typeof(IButlerSettings), Settings);
            _container.RegisterInstance(typeof(IButlerDataService), new ButlerDataService(Settings));

            // Passing this lets the job service change State through the internal setter.
            this._jobExecutorService = new JobExecuteService(
                _container.Resolve<IButlerDataService>(),

                _container.Resolve<IComponentFactory>(),
                _container.Resolve<IExecutor>(),
                _container.Resolve<ILog>(),
                Settings,
                this);
            _container.RegisterInstance(typeof(JobExecuteService), _jobExecutorService);

            try
            {
                ALNEVIO.JaldaVia.Framework.UI.ViewModel.NLogInfluxDBTarget.Log = _log;
                ALNEVIO.JaldaVia.Framework.UI.ViewModel.NLogInfluxDBTarget.InstallationID = Settings.Installation;
                ALNEVIO.JaldaVia.Framework.UI.ViewModel.NLogInfluxDBTarget.Module = "Butler";
                // Falls back to NOT_SET while no instance ID is stored. Any failure in this block
                // is logged and initialization continues.
                ALNEVIO.JaldaVia.Framework.UI.ViewModel.NLogInfluxDBTarget.TerminalID = Settings.InstanceID?.ToString() ?? "NOT_SET";
            }
            catch (Exception)
            {
                _log?.Error("Couldn't set influxdb logging metadata", "RSButler");
            }
            // This is set last, so if any earlier step throws, Start and Stop stay no-ops.
            _initialized = true;
            State = ButlerState.Initialized;
        }



        public void Start()
        {
            if (_initialized)
            {
                // Runs on the thread pool because the job service's Start blocks until it
                // connects, so "Started" is logged before the connection exists.
                Task.Run(() => _jobExecutorService.Start());

                _log.Information("Started", "Start");

                if (Settings.WatchdogIsActive) StartWatchdog();
            }
        }

        public void Stop()
        {
            if (_initialized)
            {
                // State is reset to Initialized at once, while the job loop ends only after its
                // current delay. The watchdog is stopped whether or not its setting is active.
                Task.Run(() => _jobExecutorService.Stop());

                _log.Information("Stopped", "Stop");
                _watchdog.Stop();

                State = ButlerState.Initialized;
            }
        }

        public void StartWatchdog()
        {
            _log.Information("Starting watchdog", "StartWatchdog");

            // The setting is written only when it changes. When Start calls this method the flag
            // is already set, so nothing is saved.
            if (!Settings.WatchdogIsActive)
            {
                _log.Information("Watchdog is activated", "StartWatchdog");
                Settings.WatchdogIsActive = true;
                Settings.Save();
            }

            _watchdog.Start();

            _log.Information("Watchdog is active", "StartWatchdog");
        }

        public void StopWatchdog()
        {
            // The persisted flag is cleared only if it is set, but the watchdog is stopped in
            // either case.
            if (Settings.WatchdogIsActive)
            {
                _log.Information("Stopping watchdog", "StopWatchdog");
                Settings.WatchdogIsActive = false;
                Settings.Save();
                _log.Information("Watchdog is inactive", "StopWatchdog");
            }

            _watchdog.Stop();
        }
    }
}
