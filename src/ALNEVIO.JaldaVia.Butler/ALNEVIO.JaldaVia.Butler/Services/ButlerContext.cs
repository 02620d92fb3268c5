/*
 * Exposes the butler's working and temp directories, its instance and its settings to a workflow
 * run, and reads install information from the current user's registry. The constructor copies both
 * directories from the settings once, but CurrentButlerPath reads the registry again on every
 * access.
 */
using ALNEVIO.JaldaVia.Framework.Infrastructure;
using ALNEVIO.JaldaVia.Framework.Infrastructure.Threading;
using PriroRia.Data;
using PriroRia.Services;
using Unity;
using Microsoft.Win32;

namespace PriroRia.Services
{
    public class ButlerContext
    {
        /// <summary>
        /// Opens a vendor subkey under HKCU\Software. OpenSubKey returns null when a key is
        /// missing, so the chained calls here and in the callers throw instead of returning null.
        /// </summary>
        private static RegistryKey GetGSRegistryKey(bool writable = false)
        {
            return Registry.CurrentUser.OpenSubKey("Software").OpenSubKey("Good Solutions AB", writable);
        }

        private static RegistryKey GetButlerRegistryKey()
        {
            return GetGSRegistryKey().OpenSubKey("RS Butler");
        }
        private static string GetButlerPath()
        {
            return (string)GetButlerRegistryKey().GetValue("currentexepath");
        }
        private static bool IsButlerInstalled()
        {
            try
            {
                // A missing key, a missing value or a value that is not a DWORD makes this line
                // throw, and the empty catch turns each of those cases into false.
                var installed = (int)GetButlerRegistryKey().GetValue("installed");
                return installed == 1;
            }
            catch
            { }
            return false;
        }

        public ButlerContext(RSButler butlerInstance, IButlerSettings butlerSettings)
        {
            WorkingDirectory = butlerSettings.WorkingDirectory;
            TempDirectory = butlerSettings.TempDirectory;

            ButlerInstance = butlerInstance;
            ButlerSettings = butlerSettings;
        }

        private string _currentButtlerPath = "";

        public string CurrentButlerPath
        {
            get
            {
                return GetButlerPath();

            }
        }
        public string WorkingDirectory { get; } = "";
        public string TempDirectory { get; } = "";
        public RSButler ButlerInstance { get; }
        public IButlerSettings ButlerSettings { get; }
    }
}
