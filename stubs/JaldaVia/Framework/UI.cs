// Stand-in for ALNEVIO.JaldaVia.Framework's UI parts (the maker's library, not to be had). The InfluxDB
// log server is not had here: NLogInfluxDBTarget only holds the metadata that the butler sets.
using ALNEVIO.JaldaVia.Framework.Infrastructure;

namespace ALNEVIO.JaldaVia.Framework.UI.ViewModel
{
    public static class NLogInfluxDBTarget
    {
        public static ILog Log { get; set; }

        public static string InstallationID { get; set; }

        public static string Module { get; set; }

        public static string TerminalID { get; set; }
    }
}

namespace ALNEVIO.JaldaVia.Framework.UI.Model
{
    public class Environment
    {
        public static Environment Current { get; } = new Environment();

        public ILog Log { get; set; }
    }
}
