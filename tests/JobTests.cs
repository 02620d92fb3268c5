/*
 * Runs jobs end to end. A job description whose Activity is a workflow definition, and jobs that
 * refer to it, are posted to the server; then a butler runs them. The tests read each job's final
 * Status, "16" when it completed and "5" when its script failed, along with the files the script
 * wrote.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace ALNEVIO.JaldaVia.Butler.Tests
{
    public class JobTests : ButlerTestBase
    {
        /// <summary>
        /// Declares Name and Text with defaults and writes Text to the file Name in
        /// context.WorkingDirectory. WriteSettings sets that directory to the test's Folder, so a
        /// job's parameters decide which file appears there and what it holds.
        /// </summary>
        private const string WriteTextWorkflow = "{\"Properties\": {\"Name\": \"out.txt\", \"Text\": \"hello\"}, " +
            "\"Script\": \"with open(context.WorkingDirectory + '/' + Name, 'w') as f: f.write(Text)\"}";

        // Adds a job description and a job for each of the parameters, starts a butler and waits until the jobs have ended.
        private JObject[] RunJobs(string activity, params string[] parameters)
        {
            var url = NewServerUrl();
            StartServer(url);
            WriteSettings(url);
            var client = new WebClient();
            var description = Guid.NewGuid().ToString();
            // The description's ID is what each job's JobDescription refers to. Jobs are posted
            // without an ID, so the server assigns one.
            client.UploadString(url + "items", JsonConvert.SerializeObject(new { EntityTypeID = "JobDescription", ID = description, Activity = activity }));
            foreach (var jobParameters in parameters)
            {
                // Parameters are sent as a JSON string, not as a nested object.
                client.UploadString(url + "items", JsonConvert.SerializeObject(new { EntityTypeID = "Job", JobDescription = description, Parameters = jobParameters }));
            }
            StartButler();

            return WaitFor(() =>
            {
                var jobs = Items(url).OfType<JObject>().Where(item => (string)item["EntityTypeID"] == "Job").ToArray();
                // Every job must have ended at 16 or 5; until then, null keeps WaitFor polling.
                // With no jobs at all, All is true at once and an empty array comes back.
                return jobs.All(job => (string)job["Status"] == "16" || (string)job["Status"] == "5") ? jobs : null;
            });
        }

        [Fact]
        public void Jobs_RunTheirWorkflowWithTheirParameters_AndComplete()
        {
            // "Undeclared" matches no property of the workflow; the test only checks that this job
            // still completes and writes its file.
            var jobs = RunJobs(WriteTextWorkflow,
                "{\"Name\": \"first.txt\", \"Text\": \"from the first job\"}",
                "{\"Name\": \"second.txt\", \"Text\": \"from the second job\", \"Undeclared\": \"ignored\"}");

            Assert.All(jobs, job => Assert.Equal("16", (string)job["Status"]));
            Assert.All(jobs, job => Assert.NotNull((DateTime?)job["ExecutionDate"]));
            Assert.Equal("from the first job", File.ReadAllText(Path.Combine(Folder, "first.txt")));
            Assert.Equal("from the second job", File.ReadAllText(Path.Combine(Folder, "second.txt")));
        }

        [Fact]
        public void Job_WhoseScriptFails_EndsAtStatus5_WithTheScriptsError()
        {
            // The empty string gives the single job an empty Parameters value.
            var job = Assert.Single(RunJobs("{\"Script\": \"raise Exception('the script broke')\"}", ""));

            Assert.Equal("5", (string)job["Status"]);
            Assert.Contains("the script broke", (string)job["ErrorMessage"]);
        }

        [Fact]
        public void PythonHost_ExecuteStatements_RunsTheGivenStatements()
        {
            // Expects the value of the last line, 6 * 7, after the assignment has run.
            Assert.Equal(42, new ALNEVIO.JaldaVia.Framework.Scripting.PythonHost().ExecuteStatements("x = 6\nx * 7"));
        }
    }
}
