/*
 * Loopback fakes for the three sides the adapter talks to: a canned-response HTTP server, an ASTM
 * analyzer client and an MLLP/HL7 receiver. Each fake serves on a background task and stores what
 * it receives in a public list that is locked while the background task writes to it. Tests poll
 * these lists with WaitUntil. Config gives every test its own database file and fresh ports from
 * FreePort, so tests never reuse each other's state.
 */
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
        /// <summary>
        /// Port 0 makes the OS pick a free port. The listener is stopped before returning, so the
        /// port is free at that moment but not reserved.
        /// </summary>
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

        /// <summary>
        /// Checks the condition at least once, then every 50 ms. Returns false only after the
        /// deadline passes with the condition still false, so the default 10000 ms gives about 200
        /// checks.
        /// </summary>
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
        /// <summary>
        /// Responses is keyed by path without the query string. Requests records path and query in
        /// arrival order.
        /// </summary>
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

        /// <summary>
        /// Serves one request at a time. Closing the listener in Dispose makes GetContextAsync
        /// throw, which ends the loop.
        /// </summary>
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                Tuple<int, string> response;
                // The Requests lock also guards the Responses lookup, because the lookup runs on
                // this background task while tests fill Responses.
                lock (Requests)
                {
                    Requests.Add(context.Request.Url.PathAndQuery);
                    // Any path without an entry gets 404 with the body "not found".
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

    /// <summary>
    /// Analyzer side on loopback: connects to the adapter, answers ENQ and frames with ACK when
    /// told to, keeps the text of frames it gets and sends ASTM messages like a real device.
    /// </summary>
    sealed class TestAnalyzer : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly List<byte> _replies = new List<byte>();
        public readonly List<string> Frames = new List<string>();
        public bool AnswerWithAck = true;

        public TestAnalyzer(int port)
        {
            _client = new TcpClient("127.0.0.1", port);
            _stream = _client.GetStream();
            Task.Run(ReadLoop);
        }

        /// <summary>
        /// Outside a frame, STX (0x02) starts a frame and ENQ (0x05) is answered with ACK when
        /// AnswerWithAck is set. Every other byte, which is the adapter's ACK or NAK, goes to
        /// _replies for Exchange. A frame runs up to and including LF (0x0A). Closing the client
        /// raises IOException, which ends the loop.
        /// </summary>
        private void ReadLoop()
        {
            var frame = new List<byte>();
            int b;
            try
            {
                while ((b = _stream.ReadByte()) >= 0)
                {
                    if (frame.Count > 0 || b == 0x02)
                    {
                        frame.Add((byte)b);
                        // Bytes inside a frame are only collected until LF arrives, so a frame is
                        // stored whole, STX through CR LF.
                        if (b != 0x0A) continue;
                        lock (Frames) Frames.Add(Encoding.UTF8.GetString(frame.ToArray()));
                        frame.Clear();
                        if (AnswerWithAck) _stream.WriteByte(0x06);
                    }
                    else if (b == 0x05) { if (AnswerWithAck) _stream.WriteByte(0x06); }
                    else lock (_replies) _replies.Add((byte)b);
                }
            }
            catch (IOException) { }
        }

        public Task Write(byte[] data) => _stream.WriteAsync(data, 0, data.Length);

        /// <summary>Sends raw bytes and returns the adapter's one-byte answer (ACK or NAK).</summary>
        public async Task<byte> Exchange(byte[] data)
        {
            // Clearing before the write ensures the answer returned belongs to this write and not
            // an earlier one. The wait asserts that some reply arrives within the default timeout.
            lock (_replies) _replies.Clear();
            _stream.Write(data, 0, data.Length);
            Assert.True(await TestSupport.WaitUntil(() => { lock (_replies) return _replies.Count > 0; }), "no answer from the adapter");
            lock (_replies) return _replies[0];
        }

        /// <summary>ENQ, one frame per record, EOT; every step must be ACKed.</summary>
        public async Task SendMessage(params string[] records)
        {
            Assert.Equal(0x06, await Exchange(new byte[] { 0x05 }));
            // Frame numbers start at 1 for the first record. EOT is not acknowledged, so it is
            // written without waiting.
            for (int i = 0; i < records.Length; i++)
                Assert.Equal(0x06, await Exchange(Frame(i + 1, records[i])));
            _stream.WriteByte(0x04);
        }

        public static byte[] Frame(int number, string record)
        {
            // The frame number wraps modulo 8, so record 8 gets digit 0. The body is the number,
            // the record, CR and ETX.
            var body = Encoding.UTF8.GetBytes((number % 8) + record + "\r\x03");
            // The checksum is the sum of the body bytes modulo 256 as two hex digits, excluding
            // STX. Example: Frame(9, "X") has body "1X\r\x03", giving 49+88+13+3 = 153, written as
            // "99" and followed by CR LF.
            return new byte[] { 0x02 }.Concat(body).Concat(Encoding.ASCII.GetBytes((body.Sum(b => b) % 256).ToString("X2") + "\r\n")).ToArray();
        }

        public void Dispose() => _client.Close();
    }

    /// <summary>HL7 receiver on loopback: keeps each MLLP message and answers MSA|AA or MSA|AE.</summary>
    sealed class TestMllpServer : IDisposable
    {
        private readonly TcpListener _listener;
        public readonly List<string> Messages = new List<string>();
        public string AckCode = "AA";

        public TestMllpServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(async () =>
            {
                // Handles one client at a time and reads only one message per connection, then
                // closes it. A sender must reconnect for each message. Dispose stops the listener,
                // which makes the accept throw and ends the task.
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    using (client)
                    {
                        var stream = client.GetStream();
                        var message = new List<byte>();
                        int b;
                        // Reading stops at FS (0x1C) or end of stream. The VT start byte is
                        // dropped, so Messages holds the bare HL7 text.
                        while ((b = stream.ReadByte()) >= 0 && b != 0x1C)
                            if (b != 0x0B) message.Add((byte)b);
                        lock (Messages) Messages.Add(Encoding.UTF8.GetString(message.ToArray()));
                        // The reply is MLLP-wrapped, and its MSA segment carries AckCode, so a
                        // test can set it to "AE" to make the receiver reject messages.
                        var ack = Encoding.UTF8.GetBytes($"\x0bMSH|^~\\&|LIS||||||ACK|1|P|2.5\rMSA|{AckCode}|1\r\x1c\r");
                        stream.Write(ack, 0, ack.Length);
                    }
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }
}
