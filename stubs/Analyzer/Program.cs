// Stand-in for the analyzer device: a TCP client speaking ASTM E1381 framing to the adapter.
// Commands on stdin: "results <file>" sends the file's records as one message, "query <sampleId>"
// sends a Q record; each goes ENQ, one frame per record, EOT, waiting for the adapter's ACK each
// time. Frames and ENQ from the adapter are answered with ACK and their records printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Analyzer
{
    internal static class Program
    {
        private const byte STX = 2, ETX = 3, EOT = 4, ENQ = 5, ACK = 6, NAK = 0x15;
        private static NetworkStream _stream;
        private static readonly AutoResetEvent Reply = new AutoResetEvent(false);
        private static byte _lastReply;

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Analyzer.exe <adapterPort> [host]");
                return 2;
            }
            var client = new TcpClient(args.Length > 1 ? args[1] : "127.0.0.1", int.Parse(args[0]));
            _stream = client.GetStream();
            Console.WriteLine("connected; commands: results <file> | query <sampleId> | quit");
            new Thread(ReadLoop) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(new[] { ' ' }, 2);
                if (parts[0] == "quit") break;
                if (parts.Length < 2) continue;
                if (parts[0] == "results")
                    Send(File.ReadAllLines(parts[1]).Where(l => l.Trim().Length > 0).ToArray());
                else if (parts[0] == "query")
                    Send(new[] { $"H|\\^&|||Analyzer|||||||P|1|{DateTime.Now:yyyyMMddHHmmss}", $"Q|1|^{parts[1]}||^^^ALL||||||||O", "L|1|N" });
            }
            client.Close();
            return 0;
        }

        private static void Send(string[] records)
        {
            if (!SendAndWait(new[] { ENQ })) return;
            for (int i = 0; i < records.Length; i++)
            {
                var body = Encoding.UTF8.GetBytes((i + 1) % 8 + records[i] + "\r").Concat(new[] { ETX }).ToArray();
                var sum = body.Sum(b => b) % 256;
                var frame = new[] { STX }.Concat(body).Concat(Encoding.ASCII.GetBytes(sum.ToString("X2") + "\r\n")).ToArray();
                if (!SendAndWait(frame)) return;
            }
            _stream.WriteByte(EOT);
            Console.WriteLine("sent " + records.Length + " records");
        }

        private static bool SendAndWait(byte[] data)
        {
            _stream.Write(data, 0, data.Length);
            // Any NAK ends the whole message with EOT here, whereas ASTM E1381 has the sender
            // retransmit the frame, up to six times, before giving up.
            if (Reply.WaitOne(15000) && _lastReply == ACK) return true;
            Console.WriteLine("no ACK from the adapter; message aborted");
            _stream.WriteByte(EOT);
            return false;
        }

        private static void ReadLoop()
        {
            var frame = new List<byte>();
            int b;
            while ((b = _stream.ReadByte()) >= 0)
            {
                if (frame.Count > 0 || b == STX)
                {
                    frame.Add((byte)b);
                    if (b != '\n') continue;
                    var text = Encoding.UTF8.GetString(frame.ToArray(), 2, frame.Count - 7);
                    Console.WriteLine("received: " + text.TrimEnd('\r'));
                    frame.Clear();
                    // Every frame is acknowledged without checking its checksum, whereas under
                    // E1381 the receiver answers NAK to a bad checksum.
                    _stream.WriteByte(ACK);
                }
                else if (b == ENQ) _stream.WriteByte(ACK);
                else if (b == EOT) Console.WriteLine("received: EOT");
                else if (b == ACK || b == NAK) { _lastReply = (byte)b; Reply.Set(); }
            }
            Console.WriteLine("adapter closed the connection");
        }
    }
}
