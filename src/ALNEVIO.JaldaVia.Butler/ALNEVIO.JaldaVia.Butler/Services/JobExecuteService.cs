/*
 * Polls the job server and runs each new job on its own thread-pool task, reporting progress back
 * through the data service. Start configures the data service and retries Connect until it yields
 * an instance ID, then launches DoWork, which loops until Stop clears _isAlive. Each iteration may
 * send an alive update, then starts any job whose ID is not yet in _jobs. ExecuteJob builds the
 * workflow from the job's description and JSON parameters, runs it through the executor, and
 * writes a status after each stage, with the error text on failure.
 */
using ALNEVIO.JaldaVia.Framework;
using ALNEVIO.JaldaVia.Framework.Infrastructure;
using ALNEVIO.JaldaVia.Framework.Workflow;
using ALNEVIO.JaldaVia.Framework.Workflow.ComponentModel;
using PriroRia.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace PriroRia.Services
{
    class JobDescription : IJobDescription
    {
        /// <summary>
        /// The dynamic activity is converted to string at runtime when it is assigned to
        /// WorkflowData; the guid is only stored.
        /// </summary>
        public JobDescription(Guid guid, dynamic activity)
        {
            _guid = guid;

            WorkflowData = activity;
        }

        private Guid _guid;

        public string Name => "Not implemented";

        public string WorkflowData { get; }
    }
    /// <summary>
    /// Responsible for checking for new jobs on the server. Then execute them and update the jobstatus on server
    /// </summary>
    public class JobExecuteService
    {

        private IButlerDataService _dataService;
        private ILog _log;
        private IComponentFactory _factory;
        private IExecutor _executor;
        private IButlerSettings _settings;
        private bool _isAlive;
        private RSButler _butlerInstance;
        /// <summary>
        /// Maps each job ID to its running task. Entries are never removed, so a job the server
        /// still lists as not executed is started at most once per service instance.
        /// </summary>
        private ConcurrentDictionary<Guid, Task> _jobs = new ConcurrentDictionary<Guid, Task>();

        /// <summary>
        /// MinValue makes the first DoWork iteration send an alive update immediately.
        /// </summary>
        private DateTime _lastAliveMessage = DateTime.MinValue;

        public JobExecuteService(IButlerDataService dataService, IComponentFactory factory, IExecutor executor, ILog log, IButlerSettings settings, RSButler butlerInstance)
        {
            _dataService = dataService;
            _factory = factory;
            _executor = executor;
            _settings = settings;
            _lastAliveMessage = DateTime.MinValue;
            _butlerInstance = butlerInstance;
            _log = log;
        }

        public void Start()
        {
            _isAlive = true;
            _butlerInstance.State = ButlerState.Starting;
            _dataService.Configure();
            PrepareForWork();
            Task.Run(() => DoWork());

            _log.Information("Job loop started", nameof(Start));
            _butlerInstance.State = ButlerState.Running;
        }

        public void Stop()
        {
            _isAlive = false;
            _log.Information("Job loop is stopped", nameof(Stop));

        }
        
        private void WaitBetweenConnections()
        {
            Task.Delay(_settings.TryConnectButlerDelay).Wait();
        }

        /// <summary>
        /// Contains no await, so it runs synchronously: Start does not return until Connect yields
        /// a value, and it waits TryConnectButlerDelay after each attempt that returns null or
        /// throws.
        /// </summary>
        private async void PrepareForWork()
        {
            Guid? instanceID = null;
            while (!instanceID.HasValue)
            {
                try
                {
                    _log.Information("Connecting to server", nameof(PrepareForWork));
                    instanceID = _dataService.Connect();
                }
                catch (Exception ex)
                {
                    _log.UnhandledException(ex, nameof(PrepareForWork));
                }
                finally
                {
                    if (!instanceID.HasValue)
                        WaitBetweenConnections();
                }
            }

            _log.Information("Connected to server", nameof(PrepareForWork));

        }
        private void DoWork()
        {
            while (_isAlive)
            {

                try
                {
                    // Example: with TimeBetweenAliveMessages at 60000 and CheckForJobDelay at
                    // 5000, an alive update goes out about once every 12 to 13 polls. A successful
                    // update also sets the state back to Running after an earlier Error.
                    if ((DateTime.Now - _lastAliveMessage).TotalMilliseconds > _settings.TimeBetweenAliveMessages)
                    {
                        _log.Information("Alive and fetching job list", nameof(DoWork));
                        _dataService.UpdateButlerStatus();
                        _lastAliveMessage = DateTime.Now;
                        _butlerInstance.State = ButlerState.Running;
                    }

                    var jobs = _dataService.GetNotExecutedJobs();
                    foreach (var job in jobs)
                    {
                        if (!_jobs.ContainsKey(job.ID))
                        {
                            _log.Information($"Job: {job.ID} found and downloaded", nameof(DoWork));
                            _jobs.TryAdd(job.ID, StartExecuteJob(job));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _butlerInstance.State = ButlerState.Error;
                    _log.UnhandledException(ex, nameof(DoWork));
                }
                finally
                {
                    // Runs after every iteration, whether it succeeded or failed, so a failing
                    // server is retried at the same pace. Stop takes effect only after this delay
                    // ends.
                    Task.Delay(_settings.CheckForJobDelay).Wait();
                }
            }
        }


        private Task StartExecuteJob(IJob job)
        {
            return Task.Run(() => ExecuteJob(job));
        }


        /// <summary>
        /// Statuses are written in the fixed order 2, 4, 8, 16. On failure the recorded status is
        /// the last one written plus one. SetJobStatus assigns StatusID before it calls UpdateJob,
        /// so if InitJob throws after 2 was written, 3 is stored along with the error.
        /// </summary>
        private void ExecuteJob(IJob job)
        {
            try
            {
                SetJobStatus(2, job);
                var workflow = InitJob(job);
                _log.Information($"Job: {job.ID} initialized", nameof(ExecuteJob));
                SetJobStatus(4, job);

                RunJob(workflow);
                _log.Information($"Job: {job.ID} executed", nameof(ExecuteJob));
                SetJobStatus(8, job);

                CleanupJob(job);
                _log.Information($"Job: {job.ID} finshed", nameof(ExecuteJob));
                Task.Delay(2000).Wait(); //Give log message a chance to process
                SetJobStatus(16, job);
                _log.Information($"Job: {job.ID} completed", nameof(ExecuteJob));
            }
            catch (Exception ex)
            {
                _log.Information($"Job: {job.ID} failed", nameof(ExecuteJob));
                SetJobStatus(job.StatusID + 1, job, ex);
            }
        }


        private void SetJobStatus(int statusID, IJob job, Exception ex = null)
        {
            job.StatusID = statusID;
            job.ExecutionDate = DateTime.UtcNow;
            if (ex != null)
            {
                job.ErrorMessage = ALNEVIO.JaldaVia.Utils.ExceptionUtils.GetExceptionInformation(ex, 30);
            }
            _dataService.UpdateJob(job);
        }

        private void CleanupJob(IJob job)
        {

        }

        private void RunJob(IComponent workflow)
        {
           // A new context is built for each job, so each run takes the working and temp
           // directories from the current settings.
           ButlerContext context = new ButlerContext(_butlerInstance, _settings);
            var result = _executor.Execute(workflow, context, new IProperty[] { });
            // Rethrowing turns a workflow error reported in the result into an exception, so that
            // ExecuteJob's catch records the failure status.
            if (result.UnhandledException != null) throw result.UnhandledException;
        }


        private IComponent InitJob(IJob job)
        {
            var jobWorkflow = _factory.CreateComponent("", job.Description.WorkflowData);

            //Set parameters
            if (!string.IsNullOrEmpty(job.Parameters))
            {
                try
                {
                    // Parameters should be a JSON object. Each property whose name matches a
                    // workflow property sets that property's value as a string, so {"Count": 5}
                    // sets Count to "5". Names with no match are ignored.
                    dynamic jParams = JsonConvert.DeserializeObject(job.Parameters);
                    foreach (var p in jParams)
                    {
                        var prop = jobWorkflow.Properties.ByName((string)p.Name);
                        if (prop != null)
                        {
                            prop.Value = p.Value.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Bad parameters are only logged. The job still runs, keeping any values
                    // assigned before the error and defaults for the rest.
                    _log.UnhandledException(ex, nameof(InitJob));
                }
            }
            return jobWorkflow;
        }

    }
}
