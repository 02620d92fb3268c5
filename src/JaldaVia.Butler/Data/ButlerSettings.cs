/*
 * Holds the butler's configuration and stores it as XML through XmlSerializer. Load reads the
 * given file, or uses the built-in defaults when the file is absent, and records that path. Save
 * later writes every public read/write property back to the same path. ProxyAddress falls back to
 * JobServerUrl, and both delay getters enforce a minimum.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace PriroRia.Data
{
    [Serializable]
    public class ButlerSettings : IButlerSettings
    {
        /// <summary>
        /// Always returns the machine name. The empty setter lets XmlSerializer round-trip the
        /// property, but any stored value is discarded.
        /// </summary>
        public string ButlerName { get => Environment.MachineName;
            set { } }
        [DataMember]
        public string JobServerUrl { get; set; } = "http://test001.jobserver.example/999999/api/data/";
        [DataMember]
        public string WorkingDirectory { get; set; } = Path.GetTempPath();
        [DataMember]
        public string TempDirectory { get; set; } = Path.GetTempPath();
        /// <summary>
        /// XmlSerializer writes this property too. A relative path resolves against the process's
        /// current directory.
        /// </summary>
        public string Settingspath { get; set; } = ".\\settings.xml";
        [DataMember]
        public int TimeBetweenAliveMessages { get; set; } = 60000;
        [DataMember]
        public string Installation { get; set; } = "999999";
        [DataMember]
        public string TerminalType { get; set; } = "OfficeToolsModule";

        public string Version { get; set; } = "N/A";
        [DataMember]
        public bool WatchdogIsActive { get; set; } = false;

        private string _proxyAddress = "";

        [DataMember]
        public string ProxyAddress
        {
            get
            {
                // A blank stored address makes the job server URL serve as the proxy address. Save
                // reads this getter, so after a reload that URL becomes an explicit value.
                if(string.IsNullOrWhiteSpace(_proxyAddress))
                {
                    return JobServerUrl;
                }
                else
                {
                    return _proxyAddress;
                }
            }
            set
            {
                _proxyAddress = value;
            }
        }


        [DataMember]
        public bool ProxyEnabled { get; set; } = false;
        [DataMember]
        public int ProxyPort { get; set; } = 8080;
        [DataMember]
        public bool ForwardProxyCredentials { get; set; } = false;

        private int _checkForJobDelay = 15000;
        [DataMember]
        public int CheckForJobDelay
        {
            // The value is floored at _minConnectDelay: storing 1000 reads back 5000, while 20000
            // reads back unchanged.
            get => Math.Max(_checkForJobDelay, _minConnectDelay);
            set => _checkForJobDelay = value;
        }

        private int _tryConnectButlerDelay = 30000;
        [DataMember]
        public int TryConnectButlerDelay
        {
            get => Math.Max(_tryConnectButlerDelay, _minConnectDelay);
            set => _tryConnectButlerDelay = value;
        }

        private Guid? _instanceID = null;
        [DataMember]
        public Guid? InstanceID
        {
            get => _instanceID;
            set => _instanceID = value;
        }

        public void Save()
        {
            var serializer = new XmlSerializer(typeof(ButlerSettings));
           
            // File.Create truncates any existing file, so the new XML fully replaces the old
            // settings.
            using (Stream writer = File.Create(Settingspath))
            {
                serializer.Serialize(writer, this);
            }
        }

        public static IButlerSettings Load(string filename)
        {
            ButlerSettings settings;
            // A missing file yields defaults without creating one.
            if (File.Exists(filename))
            {
                var serializer = new XmlSerializer(typeof(ButlerSettings));
                
                using (Stream reader = File.OpenRead(filename))
                {
                    settings = serializer.Deserialize(reader) as ButlerSettings;
                }
            }
            else
            {
                settings = new ButlerSettings();
            }

            // Save then targets the file that was loaded, whatever path was stored inside it.
            settings.Settingspath = filename;
            return settings;
        }

        /// <summary>
        /// Minimum in milliseconds for both delay getters.
        /// </summary>
        private int _minConnectDelay = 5000;


        private string _jobServerUrl = "";

        private string _installation = "";
        private string _terminalType = "Standalone installation";
    }
}
