// Stand-in for ALNEVIO.JaldaVia.Utils.Net (the maker's library, not to be had): the JSON client of the
// job server ({url}/items and {url}/webhook), following the server when it has moved for good.
using ALNEVIO.JaldaVia.Utils.JSON;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ALNEVIO.JaldaVia.Utils.Net
{
    public enum RSEntityTypes
    {
        Butler
    }

    public class PermanentRedirectEventArgs : EventArgs
    {
        public string NewLocationUrl { get; set; }
    }

    public static class EthernetHelpers
    {
        public static IEnumerable<string> GetAllLocalIPv4(NetworkInterfaceType type)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.NetworkInterfaceType == type && i.OperationalStatus == OperationalStatus.Up)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString());
        }
    }

    public class JsonDataService
    {
        private string _url;
        private string _installation;
        private int _timeoutSeconds;
        private bool _proxyEnabled;
        private string _proxyAddress;
        private int _proxyPort;

        public event EventHandler<PermanentRedirectEventArgs> PermanentRedirect;

        public JsonDataService(string url, string installation, int timeoutSeconds, bool proxyEnabled, string proxyAddress, int proxyPort)
        {
            Configure(url, installation, timeoutSeconds, proxyEnabled, proxyAddress, proxyPort);
        }

        public void Configure(string url, string installation, int timeoutSeconds, bool proxyEnabled, string proxyAddress, int proxyPort)
        {
            _url = url.TrimEnd('/');
            _installation = installation;
            _timeoutSeconds = timeoutSeconds;
            _proxyEnabled = proxyEnabled;
            _proxyAddress = proxyAddress;
            _proxyPort = proxyPort;
        }

        public Task<dynamic> CreateItem(string json)
        {
            return Task.Run(() => Send("POST", new Uri(_url + "/items"), json));
        }

        public void UpdateItem(string json)
        {
            Send("PUT", new Uri(_url + "/items"), json);
        }

        public string BuildWebhookBody(string webhookId, params JSONParameter[] parameters)
        {
            return JsonConvert.SerializeObject(new { WebhookID = webhookId, Parameters = parameters });
        }

        public Task<dynamic> ExecuteWebhook(string body)
        {
            return Task.Run(() => Send("POST", new Uri(_url + "/webhook"), body));
        }

        private dynamic Send(string method, Uri uri, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.ContentType = "application/json";
            request.Headers["Installation"] = _installation;
            request.Timeout = request.ReadWriteTimeout = _timeoutSeconds * 1000;
            request.AllowAutoRedirect = false;
            if (_proxyEnabled) request.Proxy = new WebProxy(_proxyAddress, _proxyPort);

            var data = Encoding.UTF8.GetBytes(body);
            using (var stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.MovedPermanently || (int)response.StatusCode == 308)
                {
                    var location = new Uri(uri, response.Headers["Location"]);
                    PermanentRedirect?.Invoke(this, new PermanentRedirectEventArgs { NewLocationUrl = location.ToString() });
                    return Send(method, location, body);
                }

                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return JsonConvert.DeserializeObject(reader.ReadToEnd());
                }
            }
        }
    }
}
