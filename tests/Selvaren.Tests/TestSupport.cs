using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selvaren.Configuration;
using Xunit;

// Tests share the config file beside the test assembly and open real ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selvaren.Tests
{
    static class TestSupport
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Settings on this machine: fresh database file, free ports, 127.0.0.1.</summary>
        public static SelvarenConfiguration Config(string serverBaseUrl = "http://127.0.0.1:9")
        {
            return new SelvarenConfiguration
            {
                DatabasePath = Path.Combine(Path.GetTempPath(), "selvaren-test-" + Guid.NewGuid().ToString("N") + ".db"),
                ServerBaseUrl = serverBaseUrl,
                AdapterHost = "127.0.0.1",
                AdapterPort = FreePort(),
                AnalyzerListenPort = FreePort(),
                EquipmentId = "EQ-TEST-1",
                TimeoutMs = 2000
            };
        }

        public static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                await Task.Delay(50);
            }
            return true;
        }

        public static async Task<bool> WaitUntil(Func<Task<bool>> condition, int timeoutMs = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!await condition())
            {
                if (DateTime.Now > end) return false;
                await Task.Delay(50);
            }
            return true;
        }
    }

    /// <summary>HTTP server on loopback answering GET paths with fixed status and body.</summary>
    sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, Tuple<int, string>> Responses = new Dictionary<string, Tuple<int, string>>();
        public readonly List<string> Requests = new List<string>();
        public string BaseUrl { get; }

        public TestHttpServer()
        {
            BaseUrl = $"http://127.0.0.1:{TestSupport.FreePort()}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                Tuple<int, string> response;
                lock (Requests)
                {
                    Requests.Add(context.Request.Url.PathAndQuery);
                    if (!Responses.TryGetValue(context.Request.Url.AbsolutePath, out response))
                        response = Tuple.Create(404, "not found");
                }
                var body = Encoding.UTF8.GetBytes(response.Item2);
                context.Response.StatusCode = response.Item1;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
