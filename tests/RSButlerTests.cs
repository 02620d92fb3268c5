/*
 * Checks what Initialize and the watchdog calls leave in the settings file: the saved version,
 * settings imported once from an exported file in the common application data folder, and the
 * watchdog flag.
 */
using PriroRia.Data;
using PriroRia.Services;
using System;
using System.IO;
using Xunit;

namespace ALNEVIO.JaldaVia.Butler.Tests
{
    public class RSButlerTests : ButlerTestBase
    {
        [Fact]
        public void Initialize_SavesTheVersion_AndImportsTheExportedSettingsOnce()
        {
            // Written before the butler is created so that Initialize finds it. Its absence
            // afterwards is what shows the import happens only once.
            var exportedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExportedButlerSettings.xml");
            var exported = (ButlerSettings)ButlerSettings.Load(exportedPath);
            exported.Installation = "123456";
            exported.JobServerUrl = "http://127.0.0.1:8085/123456/api/data/";
            exported.TerminalType = "Kiosk";
            exported.Save();

            CreateButler().Initialize();

            var saved = ButlerSettings.Load(SettingsPath);
            Assert.Equal(typeof(RSButler).Assembly.GetName().Version.ToString(), saved.Version);
            Assert.Equal("123456", saved.Installation);
            Assert.Equal("http://127.0.0.1:8085/123456/api/data/", saved.JobServerUrl);
            Assert.Equal("Kiosk", saved.TerminalType);
            Assert.False(File.Exists(exportedPath));
        }

        [Fact]
        public void Watchdog_IsRememberedInTheSettingsFile()
        {
            var butler = CreateButler();
            butler.Initialize();

            butler.StartWatchdog();
            // Each check reloads the file, so it sees what was saved rather than the butler's
            // in-memory settings.
            Assert.True(ButlerSettings.Load(SettingsPath).WatchdogIsActive);

            butler.StopWatchdog();
            Assert.False(ButlerSettings.Load(SettingsPath).WatchdogIsActive);
        }
    }
}
