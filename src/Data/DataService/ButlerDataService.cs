/*
 * Registers this butler with a job server through a JSON data service, keeps the registration ID
 * in settings, and reads and writes jobs and status. The constructor builds the data service from
 * settings and subscribes to permanent redirects, whose handler rewrites the server URL, saves
 * settings and reconfigures the service. Connect fills settings.InstanceID by registering whenever
 * none is stored or the server does not know the stored one. Job fetching and default status
 * updates read that ID, so Connect should run first. Webhook calls block on their task results.
 */
using ALNEVIO.JaldaVia.Butler.Common;
using ALNEVIO.JaldaVia.Utils.JSON;
using ALNEVIO.JaldaVia.Utils.Net;
using PriroRia.Data;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;


namespace PriroRia.Services
{
    public class ButlerDataService : IButlerDataService
    {
        private JsonDataService dataService;
        private ButlerJsonSerializer serializer;
        private IButlerSettings settings;
        
        public ButlerDataService(IButlerSettings settings)
        {
            this.settings = settings;

            this.dataService = new JsonDataService(this.settings.JobServerUrl, this.settings.Installation,
                30, this.settings.ProxyEnabled, this.settings.ProxyAddress, this.settings.ProxyPort);

            dataService.PermanentRedirect += PermanentRedirectEventHandler;

            serializer = new ButlerJsonSerializer();          
        }

        private void PermanentRedirectEventHandler(object sender, PermanentRedirectEventArgs e)
        {
            // Keeps everything before the first "/api/" and appends "/api/data", so a location
            // like x/api/jobs/7 becomes x/api/data; a location without "/api/" keeps its whole
            // text and gains the suffix.
            var url = e.NewLocationUrl.Split(new[] { "/api/" }, StringSplitOptions.None)[0] + "/api/data";

            settings.JobServerUrl = url;
            settings.Save();

            // Pushes the saved URL into the data service so later requests go to the new server.
            Configure();
        }

        public void Configure()
        {
            dataService.Configure(settings.JobServerUrl, settings.Installation, 30, settings.ProxyEnabled, 
                                    settings.ProxyAddress, settings.ProxyPort);
        }

        private Guid? CreateAndRegisterButlerInstance()
        {
            try
            {
                // Creates a Butler entity carrying the configured name and the current UTC time as
                // its last contact.
                var task = dataService.CreateItem(" {\"EntityTypeID\": \"" + RSEntityTypes.Butler.ToString() +
                    "\", \"ComputerName\":\"" + settings.ButlerName +
                    "\", \"LastContact\":\"" + DateTime.UtcNow.ToString() +
                    "\"  }");

                task.Wait();

                if (task.IsCompleted)
                {
                    dynamic result = task.Result;
                    // Saving the returned ID lets later Connect calls reuse this registration
                    // instead of creating another.
                    settings.InstanceID = result.ID;
                    settings.Save();

                    return result.ID;
                }
            }
            catch (Exception)
            {                
            }

            // Reached when the create call throws, so Connect then returns null.
            return null;
        }

        public Guid? Connect()
        {
            if (!settings.InstanceID.HasValue)
                return CreateAndRegisterButlerInstance();

            var response = dataService.ExecuteWebhook(dataService.BuildWebhookBody("0e7e94a8-8671-4639-a9ec-87c806e315a4",
                new JSONParameter() { Name = "id", Value = settings.InstanceID.ToString() })).Result;

            dynamic result = response.Result.Value;
            // A null webhook result means the server does not know the stored ID, so a new
            // instance is registered and its ID replaces the old one in settings.
            if (result == null)
                return CreateAndRegisterButlerInstance();

            return settings.InstanceID;
        }

        public void UpdateJob(IJob job)
        {
            var itemString = serializer.SerializeObject(job, true);

            dataService.UpdateItem(itemString);            
        }

        public IJobDescription GetJobDescription(Guid id)
        {
            var task = dataService.ExecuteWebhook(dataService.BuildWebhookBody("8b323179-6a25-4333-8a38-3044abc1fc10",
                new JSONParameter() { Name = "id", Value = id }));

            if (task != null)
            {
                // The response's ID string is parsed to a Guid and paired with its Activity value.
                return new JobDescription(new Guid(task.Result.Result.ID.Value), task.Result.Result.Activity.Value);
            }

            return null;
        }

        public IEnumerable<IJob> GetNotExecutedJobs()
        {
            var task = dataService.ExecuteWebhook(dataService.BuildWebhookBody("ffb78dec-028a-4e81-bb4e-eca45e1a2d88",
                new JSONParameter() { Name = "id", Value = settings.InstanceID }));

            if (task != null)
            {
                var result = new List<IJob>();

                // Items without a JobDescription are skipped; each kept item costs one more
                // webhook call, so n jobs take n+1 requests.
                foreach (dynamic itemToken in task.Result.Result as IEnumerable<dynamic>)
                {
                    if (itemToken.JobDescription != null)
                    {
                        var itemTokenJobDescription = GetJobDescription(new Guid(itemToken.JobDescription.Value));

                        result.Add(new Job(new Guid(itemToken.ID.Value),
                            itemTokenJobDescription, itemToken.Parameters.Value));
                    }
                }

                return result;
            }

            return new List<IJob>(); // return empty list
        }

        public void UpdateButlerStatus(IButlerStatus status = null)
        {
            if (status == null)
            {
                // The reported address is the first Ethernet IPv4 address, else the first wireless
                // one, else "n/a".
                status = new ButlerStatus(settings.InstanceID.Value, settings.ButlerName, settings.Installation,
                    EthernetHelpers.GetAllLocalIPv4(NetworkInterfaceType.Ethernet).FirstOrDefault()
                    ?? EthernetHelpers.GetAllLocalIPv4(NetworkInterfaceType.Wireless80211).FirstOrDefault() 
                    ?? "n/a", DateTime.UtcNow.ToString(), settings.TerminalType,
                    settings.Version, settings.WatchdogIsActive);
            }

            var itemString = serializer.SerializeObject(status, true);

            dataService.UpdateItem(itemString);
        }
    }
}
