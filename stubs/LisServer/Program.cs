// Stand-in for the LIS server (lis_adapter) that the adapter talks to: serves orders, ping and
// notifications over REST from JSON files, and takes results as HL7 over MLLP, answering MSA|AA.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LisServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: LisServer.exe <httpPort> <hl7Port> <equipmentId> <orders.json> [notifications.json]");
                return 2;
            }
            var equipmentId = args[2];
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            http.Start();
            var hl7 = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            hl7.Start();
            Console.WriteLine($"REST on http://127.0.0.1:{args[0]}/api/..., HL7 (MLLP) on 127.0.0.1:{args[1]}, equipment {equipmentId}");

            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await hl7.AcceptTcpClientAsync();
                    _ = Task.Run(() => ServeHl7(client));
                }
            });

            while (true)
            {
                var context = http.GetContext();
                try
                {
                    var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                    string body = null;
                    if (context.Request.QueryString["equipmentId"] == equipmentId)
                    {
                        if (path == "/api/ping") body = "{\"status\":\"ok\"}";
                        else if (path == "/api/orders") body = File.ReadAllText(args[3], Encoding.UTF8);
                        else if (path == "/api/notifications") body = args.Length > 4 ? File.ReadAllText(args[4], Encoding.UTF8) : "[]";
                    }
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} GET {context.Request.Url.PathAndQuery} -> {(body == null ? 404 : 200)}");
                    var bytes = Encoding.UTF8.GetBytes(body ?? "unknown path or equipmentId");
                    context.Response.StatusCode = body == null ? 404 : 200;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    // Mono closes an idle keep-alive connection after ~15 s; one failed answer must not end the stand-in
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} GET {context.Request.Url.PathAndQuery} failed: {ex.Message}");
                }
            }
        }

        /// <summary>Reads MLLP blocks (0x0B ... 0x1C 0x0D), prints each message and answers an ACK.</summary>
        private static void ServeHl7(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var message = new MemoryStream();
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    if (b == 0x0B) { message.SetLength(0); continue; }
                    if (b != 0x1C) { message.WriteByte((byte)b); continue; }
                    stream.ReadByte(); // CR after 0x1C
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} HL7 received:");
                    foreach (var segment in text.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
                        Console.WriteLine("  " + segment);
                    var msh = text.Split('\r').FirstOrDefault(s => s.StartsWith("MSH|"))?.Split('|');
                    var controlId = msh != null && msh.Length > 9 ? msh[9] : "";
                    var ack = $"\x0bMSH|^~\\&|LIS||||{DateTime.Now:yyyyMMddHHmmss}||ACK^R01|A{controlId}|P|2.5\rMSA|AA|{controlId}\r\x1c\r";
                    var bytes = Encoding.UTF8.GetBytes(ack);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
