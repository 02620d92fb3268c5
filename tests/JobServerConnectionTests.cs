/*
 * Checks the butler's link to the job server through the items the server stores. It registers
 * once per server and keeps its InstanceID while that server knows it. It reports its status at
 * start and again on its alive interval. After a permanent redirect, it moves to the new server
 * and saves that server's URL.
 */
using Newtonsoft.Json.Linq;
using PriroRia.Data;
using PriroRia.Services;
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace ALNEVIO.JaldaVia.Butler.Tests
{
    public class JobServerConnectionTests : ButlerTestBase
    {
        /// <summary>
        /// Butler entries are told apart from jobs and other items by EntityTypeID "Butler".
        /// </summary>
        private static JObject[] Butlers(string url)
        {
            return Items(url).OfType<JObject>().Where(item => (string)item["EntityTypeID"] == "Butler").ToArray();
        }

        [Fact]
        public void Registers_WhenNewOrUnknownToTheServer_AndOnlyOnceWhenKnown()
        {
            var url = NewServerUrl();
            WriteSettings(url);
            var butler = StartButler();
            // The pause lets the butler's first connection attempts fail, so the test covers a
            // butler that connects late.
            Thread.Sleep(1000);
            StartServer(url); // the butler keeps retrying until the server is up
            WaitFor(() => butler.State == ButlerState.Running);
            var id = ButlerSettings.Load(SettingsPath).InstanceID;
            var registered = Assert.Single(Butlers(url));
            Assert.Equal(id.ToString(), (string)registered["ID"]);
            Assert.Equal(Environment.MachineName, (string)registered["ComputerName"]);
            butler.Stop();

            // Same settings file and same server, so the saved InstanceID is known there. A second
            // start must neither register again nor take a new ID.
            var known = StartButler();
            WaitFor(() => known.State == ButlerState.Running);
            Assert.Single(Butlers(url));
            Assert.Equal(id, ButlerSettings.Load(SettingsPath).InstanceID);
            known.Stop();

            // This server has never seen the saved ID, so the butler must register anew under a
            // new InstanceID. The first server is still running here.
            var otherUrl = NewServerUrl();
            StartServer(otherUrl);
            WriteSettings(otherUrl);
            var unknown = StartButler();
            WaitFor(() => unknown.State == ButlerState.Running);
            var newID = ButlerSettings.Load(SettingsPath).InstanceID;
            Assert.NotEqual(id, newID);
            Assert.Equal(newID.ToString(), (string)Assert.Single(Butlers(otherUrl))["ID"]);
        }

        [Fact]
        public void ReportsItsStatus_RightAfterConnecting_AndAgainAfterTimeBetweenAliveMessages()
        {
            var url = NewServerUrl();
            StartServer(url);
            WriteSettings(url, settings => settings.TimeBetweenAliveMessages = 1);
            StartButler();

            // A status report is told apart from the bare registration by its Version field. The
            // Installation expected below matches the path segment that NewServerUrl puts into
            // every URL.
            var status = WaitFor(() => Butlers(url).FirstOrDefault(item => item["Version"] != null));
            Assert.Equal(Environment.MachineName, (string)status["ComputerName"]);
            Assert.Equal("999999", (string)status["Installation"]);
            Assert.False(string.IsNullOrEmpty((string)status["IP4Address"]));
            Assert.Equal("OfficeToolsModule", (string)status["TerminalType"]);
            Assert.Equal(typeof(RSButler).Assembly.GetName().Version.ToString(), (string)status["Version"]);
            Assert.False((bool)status["WatchdogIsActive"]);

            // With TimeBetweenAliveMessages at 1, a later report must change LastContact. Index 0
            // relies on there being a single butler item.
            WaitFor(() => (string)Butlers(url)[0]["LastContact"] != (string)status["LastContact"]);
        }

        [Fact]
        public void FollowsTheServer_WhenItHasMovedForGood()
        {
            var newUrl = NewServerUrl();
            var oldUrl = NewServerUrl();
            StartServer(newUrl);
            // The old server answers every request with a 301 whose Location is the same path
            // under newUrl.
            StartServer(oldUrl, movedTo: newUrl);
            WriteSettings(oldUrl);
            StartButler();

            WaitFor(() => Butlers(newUrl).FirstOrDefault(item => item["Version"] != null));
            // The followed URL is saved without its trailing slash.
            Assert.Equal(newUrl.TrimEnd('/'), ButlerSettings.Load(SettingsPath).JobServerUrl);
        }
    }
}
