// Stand-in for the CloudStation portal, whose ASP.NET SignalR server cannot be had here. It serves,
// on 127.0.0.1 only and for this project's calls only:
// - the hub "CloudStationHub" at /signalr, in the SignalR 2 HTTP protocol with serverSentEvents,
//   printing each call a station makes;
// - POST /push/{method} (the JSON argument as body, none for calls without one): that hub call to
//   the connected stations;
// - GET /cloudstationextend and GET /cloudstationconfig, as the portal answers them;
// - POST /power, standing in for the IoT power switch.
// Start: mono Portal.exe [port, 5000] [config file for /cloudstationconfig]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStation.Portal
{
    internal static class Program
    {
        private const string Hub = "CloudStationHub";
        // The open serverSentEvents streams, with their connection tokens
        private static readonly Dictionary<HttpListenerResponse, string> stations = new Dictionary<HttpListenerResponse, string>();
        private static readonly HashSet<string> registered = new HashSet<string>();
        private static string? configJson;
        private static int messageId;

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
            if (args.Length > 1) configJson = File.ReadAllText(args[1]);

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Print($"portal stand-in listening on http://127.0.0.1:{port}");
            new Thread(KeepAlive) { IsBackground = true }.Start();
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string body = new StreamReader(request.InputStream).ReadToEnd();
            try
            {
                if (path.StartsWith("/signalr/"))
                {
                    switch (path.Substring(path.LastIndexOf('/') + 1))
                    {
                        case "negotiate":
                            Answer(context, 200, JsonSerializer.Serialize(new
                            {
                                Url = "/signalr",
                                ConnectionToken = Guid.NewGuid().ToString(),
                                ConnectionId = Guid.NewGuid().ToString(),
                                KeepAliveTimeout = 20.0,
                                DisconnectTimeout = 30.0,
                                ConnectionTimeout = 110.0,
                                TryWebSockets = false,
                                ProtocolVersion = request.QueryString["clientProtocol"],
                                TransportConnectTimeout = 5.0,
                                LongPollDelay = 0.0
                            }));
                            return;
                        case "connect":
                        case "reconnect":
                            OpenEventStream(context);
                            return;
                        case "start":
                            Answer(context, 200, "{\"Response\":\"started\"}");
                            return;
                        case "ping":
                            Answer(context, 200, "{\"Response\":\"pong\"}");
                            return;
                        case "send":
                            Answer(context, 200, HubCall(body));
                            return;
                        case "abort":
                            string token = request.QueryString["connectionToken"] ?? "";
                            List<HttpListenerResponse> aborted;
                            lock (stations) aborted = stations.Where(s => s.Value == token).Select(s => s.Key).ToList();
                            aborted.ForEach(Close);
                            Answer(context, 200, "");
                            return;
                    }
                }
                else if (path.StartsWith("/push/") && request.HttpMethod == "POST")
                {
                    int sent = Push(path.Substring("/push/".Length), body);
                    Answer(context, sent > 0 ? 200 : 404, $"sent to {sent} station(s)");
                    return;
                }
                else if (path == "/cloudstationextend")
                {
                    string username = request.QueryString["username"] ?? "";
                    string stationId = request.QueryString["stationId"] ?? "";
                    bool granted = username != "" && registered.Contains(stationId);
                    Print($"extension {(granted ? "granted" : "refused")}: username '{username}', account '{request.QueryString["accountId"]}', station '{stationId}'");
                    Answer(context, granted ? 200 : 400, granted ? "granted" : "refused");
                    return;
                }
                else if (path == "/cloudstationconfig")
                {
                    Print($"config {(configJson != null ? "sent" : "asked, none given")}: station '{request.QueryString["stationId"]}'");
                    Answer(context, configJson != null ? 200 : 404, configJson ?? "");
                    return;
                }
                else if (path == "/power" && request.HttpMethod == "POST")
                {
                    var power = JsonDocument.Parse(body).RootElement;
                    string deviceId = power.GetProperty("deviceId").GetString() ?? "";
                    bool on = power.GetProperty("on").GetBoolean();
                    Print($"IoT switch {deviceId}: {(on ? "ON" : "OFF")}");
                    Answer(context, 200, JsonSerializer.Serialize(new { deviceId, on }));
                    return;
                }
                Answer(context, 404, "");
            }
            catch (Exception ex)
            {
                Print($"error on {path}: {ex.Message}");
                Answer(context, 500, ex.Message);
            }
        }

        // A station's hub call, sent as the form field data: {"I":"0","H":"CloudStationHub","M":"...","A":[...]}
        private static string HubCall(string body)
        {
            string data = Uri.UnescapeDataString(body.Substring(body.IndexOf('=') + 1).Replace('+', ' '));
            var call = JsonDocument.Parse(data).RootElement;
            string method = call.GetProperty("M").GetString() ?? "";
            var arguments = call.GetProperty("A").EnumerateArray().Select(a => a.ToString()).ToList();
            if (method == "RegisterStation" && arguments.Count > 0)
            {
                lock (registered) registered.Add(arguments[0]);
            }
            Print($"{method}({string.Join(", ", arguments)})");
            // Only the call id goes back, never an R result or an E error, whatever the method; a
            // SignalR 2 server sends a method's return value as R and a thrown error as E.
            return $"{{\"I\":{JsonSerializer.Serialize(call.GetProperty("I").GetString())}}}";
        }

        private static void OpenEventStream(HttpListenerContext context)
        {
            var response = context.Response;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            lock (stations) stations[response] = context.Request.QueryString["connectionToken"] ?? "";
            Send(response, "initialized");
            Send(response, $"{{\"C\":\"d-{Interlocked.Increment(ref messageId)}\",\"S\":1,\"M\":[]}}");
        }

        private static int Push(string method, string argument)
        {
            string message = $"{{\"C\":\"d-{Interlocked.Increment(ref messageId)}\",\"M\":[{{\"H\":\"{Hub}\",\"M\":{JsonSerializer.Serialize(method)},\"A\":[{argument.Trim()}]}}]}}";
            int sent = 0;
            foreach (var stream in Connected())
            {
                if (Send(stream, message)) sent++;
            }
            Print($"push {method} {argument.Trim()} to {sent} station(s)");
            return sent;
        }

        private static void KeepAlive()
        {
            while (true)
            {
                Thread.Sleep(5000);
                foreach (var stream in Connected())
                {
                    Send(stream, "{}");
                }
            }
        }

        private static List<HttpListenerResponse> Connected()
        {
            lock (stations) return stations.Keys.ToList();
        }

        // Writes one server-sent event; a stream that fails is closed
        private static bool Send(HttpListenerResponse response, string data)
        {
            try
            {
                lock (response)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes($"data: {data}\n\n");
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.OutputStream.Flush();
                }
                return true;
            }
            catch (Exception)
            {
                Close(response);
                return false;
            }
        }

        // Ends an event stream, as a station's abort asks
        private static void Close(HttpListenerResponse response)
        {
            lock (stations) stations.Remove(response);
            try
            {
                response.Close();
            }
            catch (Exception)
            {
                // Already gone
            }
        }

        private static void Answer(HttpListenerContext context, int status, string text)
        {
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = text.StartsWith("{") ? "application/json" : "text/plain";
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The station has gone
            }
        }

        private static void Print(string line)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
        }
    }
}
