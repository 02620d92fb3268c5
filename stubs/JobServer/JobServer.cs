// Stand-in for the job server (the maker's server, not to be had): an HttpListener on one prefix
// ({prefix}items, {prefix}webhook) that keeps the items as JSON objects in memory, by their "ID".
// Usage: JobServer.exe http://127.0.0.1:8085/999999/api/data/ [--moved-to URL]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JobServer
{
    public class JobServer
    {
        private const string FindButlerWebhook = "0e7e94a8-8671-4639-a9ec-87c806e315a4";
        private const string GetItemWebhook = "8b323179-6a25-4333-8a38-3044abc1fc10";
        private const string WaitingJobsWebhook = "ffb78dec-028a-4e81-bb4e-eca45e1a2d88";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _basePath;
        private readonly string _movedTo;
        private readonly Dictionary<string, JObject> _items = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        public JobServer(string prefix, string movedTo = null)
        {
            prefix = prefix.TrimEnd('/') + "/";
            _listener.Prefixes.Add(prefix);
            _basePath = new Uri(prefix).AbsolutePath;
            _movedTo = movedTo;
        }

        public static void Main(string[] args)
        {
            var movedTo = Array.IndexOf(args, "--moved-to");
            var server = new JobServer(args[0], movedTo >= 0 ? args[movedTo + 1] : null);
            server.Start();
            Console.WriteLine("Job server listening on " + args[0] + (server._movedTo != null ? ", moved to " + server._movedTo : ""));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        Task.Run(() => Answer(context));
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                    }
                }
            });
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath.Substring(_basePath.Length).Trim('/');
            string body;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                body = reader.ReadToEnd();
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {path} (Installation {context.Request.Headers["Installation"]}) {body}");

            var response = context.Response;
            try
            {
                if (_movedTo != null)
                {
                    response.StatusCode = 301;
                    response.AddHeader("Location", _movedTo.TrimEnd('/') + "/" + path);
                }
                else
                {
                    string answer;
                    lock (_items)
                    {
                        answer = Handle(context.Request.HttpMethod + " " + path, body).ToString(Formatting.None);
                    }
                    var data = Encoding.UTF8.GetBytes(answer);
                    response.ContentType = "application/json";
                    response.OutputStream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                response.StatusCode = 400;
            }
            response.Close();
        }

        private JToken Handle(string request, string body)
        {
            switch (request)
            {
                case "GET items":
                    return new JArray(_items.Values);
                case "POST items":
                    var item = JObject.Parse(body);
                    if (item["ID"] == null) item["ID"] = Guid.NewGuid().ToString();
                    return _items[(string)item["ID"]] = item;
                case "PUT items":
                    var update = JObject.Parse(body);
                    if (_items.TryGetValue((string)update["ID"], out var stored))
                        stored.Merge(update);
                    else
                        _items[(string)update["ID"]] = stored = update;
                    return stored;
                case "POST webhook":
                    var webhook = JObject.Parse(body);
                    var id = (string)webhook["Parameters"].First(p => (string)p["Name"] == "id")["Value"];
                    return new JObject { ["Result"] = Webhook((string)webhook["WebhookID"], id) };
            }
            throw new InvalidOperationException("Unknown request " + request);
        }

        private JToken Webhook(string webhookId, string id)
        {
            switch (webhookId)
            {
                case FindButlerWebhook:
                    return id != null && _items.ContainsKey(id) ? id : null;
                case GetItemWebhook:
                    return _items[id];
                case WaitingJobsWebhook:
                    return new JArray(_items.Values
                        .Where(i => i["JobDescription"] != null && i["Status"] == null
                            && (i["Butler"] == null || string.Equals((string)i["Butler"], id, StringComparison.OrdinalIgnoreCase)))
                        .Select(i => new JObject { ["ID"] = i["ID"], ["JobDescription"] = i["JobDescription"], ["Parameters"] = i["Parameters"] }));
            }
            throw new InvalidOperationException("Unknown webhook " + webhookId);
        }
    }
}
