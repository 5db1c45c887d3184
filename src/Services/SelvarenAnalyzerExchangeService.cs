/*
 * Acts as the ASTM receiver on the analyzer link. Bytes from TcpServerTransport are buffered,
 * split into checksummed frames or single control bytes and acknowledged one by one, and the frame
 * text between ENQ and EOT is assembled into one message. Each finished message is chained onto
 * one background task. There a Q record triggers sending the matching order through the workflow,
 * and result records go into the accumulator. When the accumulator reports a specimen complete, or
 * the one-minute timer finds idle ones, Deliver sends it as HL7 over MLLP and marks it flushed
 * only on an AA acknowledgement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Logging;
using Selvaren.Astm;
using Selvaren.Communication;
using Selvaren.Configuration;
using Selvaren.Parsers;

namespace Selvaren.Services
{
    /// <summary>
    /// Приём от анализатора: канальный уровень ASTM (ENQ/кадры/EOT), Q-запросы, накопление
    /// результатов и их отправка на сервер в HL7 ORU^R01 по MLLP (AdapterHost:AdapterPort).
    /// </summary>
    public class SelvarenAnalyzerExchangeService : IDisposable
    {
        /// <summary>
        /// Control bytes of the ASTM framing: a frame is STX, frame number, text, ETX or ETB, two
        /// hex checksum characters, CR and LF.
        /// </summary>
        private const byte STX = 0x02, ETX = 0x03, EOT = 0x04, ENQ = 0x05, ACK = 0x06, CR = 0x0D, LF = 0x0A, NAK = 0x15, ETB = 0x17;

        private readonly SelvarenConfiguration _config;
        private readonly TcpServerTransport _transport;
        private readonly IAstmOrderSender _astmSender;
        private readonly ISelvarenAstmParser _parser;
        private readonly SelvarenResultAccumulator _accumulator;
        private readonly OrderQueueManager _orderQueue;
        private readonly SelvarenWorkflowService _workflow;
        private readonly ErrorLogger _errorLogger;

        // Принятые, но ещё не разобранные байты и текст кадров текущего сообщения (после ENQ).
        private readonly List<byte> _incoming = new List<byte>();
        private readonly StringBuilder _message = new StringBuilder();
        // Сообщения обрабатываются по очереди и вне цикла чтения транспорта.
        private Task _processing = Task.CompletedTask;
        /// <summary>
        /// Ticks every 60 s on the thread pool and starts FlushIdleAsync without awaiting it. Ticks
        /// can therefore overlap, and the accumulator's SyncRoot keeps their deliveries apart.
        /// </summary>
        private System.Threading.Timer _idleTimer;

        public event EventHandler<string> StatusChanged;

        public SelvarenAnalyzerExchangeService(
            SelvarenConfiguration config,
            TcpServerTransport transport,
            IAstmOrderSender astmSender,
            ISelvarenAstmParser parser,
            SelvarenResultAccumulator accumulator,
            OrderQueueManager orderQueue,
            SelvarenWorkflowService workflow,
            ErrorLogger errorLogger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _astmSender = astmSender ?? throw new ArgumentNullException(nameof(astmSender));
            _parser = parser ?? throw new ArgumentNullException(nameof(parser));
            _accumulator = accumulator ?? throw new ArgumentNullException(nameof(accumulator));
            _orderQueue = orderQueue ?? throw new ArgumentNullException(nameof(orderQueue));
            _workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
            _errorLogger = errorLogger ?? throw new ArgumentNullException(nameof(errorLogger));
        }

        public void Start()
        {
            // The timer doubles as the started flag, so a second Start adds no second DataReceived
            // handler.
            if (_idleTimer != null) return;
            _transport.DataReceived += OnDataReceived;
            // Раз в минуту — отправка заказов, закрытых по тишине.
            _idleTimer = new System.Threading.Timer(_ => FlushIdleAsync(), null, 60000, 60000);
        }

        public void Stop()
        {
            // Removing a handler that was never added does nothing, so Stop also works when Start
            // never ran.
            _transport.DataReceived -= OnDataReceived;
            _idleTimer?.Dispose();
            _idleTimer = null;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Called by the transport for each chunk read from the analyzer. A chunk may hold part of
        /// a frame, several frames, or control bytes mixed in. The lock keeps the buffer and the
        /// message builder consistent if chunks arrive on different threads.
        /// </summary>
        private void OnDataReceived(object sender, byte[] data)
        {
            // Сначала — ACK на нашу собственную отправку заказа.
            if (_astmSender.TryConsumeAck(data, out var remaining))
                data = remaining;

            lock (_incoming)
            {
                _incoming.AddRange(data);
                // Example: a chunk of ENQ, a full frame and EOT yields an ACK for the ENQ, an ACK
                // for the frame, and then queues the message. A frame whose LF has not arrived yet
                // stays buffered until more bytes come.
                while (_incoming.Count > 0)
                {
                    if (_incoming[0] == STX)
                    {
                        int end = FindFrameEnd();
                        if (end < 0) return; // кадр пришёл не целиком
                        var frame = _incoming.GetRange(0, end + 1).ToArray();
                        _incoming.RemoveRange(0, end + 1);
                        HandleFrame(frame);
                        continue;
                    }

                    // Bytes outside a frame are consumed one at a time. Anything other than ENQ,
                    // or an EOT after some text, is dropped, including an EOT with no text.
                    var b = _incoming[0];
                    _incoming.RemoveAt(0);
                    if (b == ENQ)
                    {
                        // A new ENQ discards any half-built message, so text from an aborted
                        // transmission does not leak into the next one.
                        _message.Clear();
                        Reply(ACK);
                    }
                    else if (b == EOT && _message.Length > 0)
                    {
                        // Записи разделены CR; парсер делит строки по CRLF.
                        var text = _message.ToString().Replace("\r", "\r\n");
                        _message.Clear();
                        // Chaining onto _processing keeps messages in arrival order and off the
                        // transport's read loop. HandleMessage catches its own exceptions, and
                        // ContinueWith runs after a faulted task anyway, so one bad message does
                        // not stop later ones.
                        _processing = _processing.ContinueWith(_ => HandleMessage(text), TaskScheduler.Default);
                    }
                }
            }
        }

        /// <summary>
        /// Индекс LF, которым кончается кадр в начале буфера (ETX|ETB C1 C2 CR LF), или -1.
        /// </summary>
        private int FindFrameEnd()
        {
            // j starts past the STX and needs four bytes after the terminator. Example: in STX '1'
            // 'R' ETX 'A' 'B' CR LF (8 bytes) the ETX is at 3, so the method returns 7.
            for (int j = 1; j + 4 < _incoming.Count; j++)
            {
                if ((_incoming[j] == ETX || _incoming[j] == ETB) && _incoming[j + 3] == CR && _incoming[j + 4] == LF)
                    return j + 4;
            }
            return -1;
        }

        private void HandleFrame(byte[] frame)
        {
            // terminator is the index of ETX or ETB. In the 8-byte example it is 3, so the
            // checksummed body is bytes 1..3 (frame number, text and terminator) and the checksum
            // text is bytes 4..5.
            int terminator = frame.Length - 5;
            var body = frame.Skip(1).Take(terminator).ToArray();
            var checksum = Encoding.ASCII.GetString(frame, terminator + 1, 2);
            // The comparison ignores case, so "a1" matches "A1". On a mismatch nothing is kept and
            // NAK is sent, which under E1381 makes the analyzer retransmit the frame.
            if (!string.Equals(SelvarenAstmBuilder.Checksum(body), checksum, StringComparison.OrdinalIgnoreCase))
            {
                OnStatusChanged("ASTM: неверная контрольная сумма кадра, NAK");
                Reply(NAK);
                return;
            }
            // Text starts at index 2, skipping STX and the frame number, and runs for terminator −
            // 2 bytes, which is just 'R' in the example. ETB and ETX frames are appended alike, so
            // a record split across intermediate frames joins back into one.
            _message.Append(Encoding.UTF8.GetString(frame, 2, terminator - 2));
            Reply(ACK);
        }

        private void Reply(byte b)
        {
            try
            {
                // Send failures are logged and swallowed, so the buffer loop in OnDataReceived
                // keeps running.
                _transport.SendData(new[] { b });
            }
            catch (Exception ex)
            {
                _errorLogger.LogError("ASTM: не удалось ответить анализатору", ex, "RAErr022");
            }
        }

        private void HandleMessage(string text)
        {
            try
            {
                // A query message is answered by sending the order and is never parsed for
                // results.
                if (SelvarenAstmParser.TryExtractQuerySampleId(text, out var sampleId))
                {
                    AnswerQuery(sampleId);
                    return;
                }

                var parsed = _parser.Parse(text);
                if (parsed == null)
                {
                    OnStatusChanged("ASTM: сообщение без результатов пропущено");
                    return;
                }
                OnStatusChanged($"ASTM: получены результаты пробы {parsed.SpecimenId} ({parsed.ReceivedInstrumentCodes.Count})");

                // The lock serializes accumulator work with the timer's FlushIdleAsync. The async
                // calls are waited synchronously because a lock cannot span an await.
                lock (_accumulator.SyncRoot)
                {
                    _accumulator.AddFragmentAsync(parsed, text).GetAwaiter().GetResult();
                    // The fragment is stored first, and then the accumulator decides whether the
                    // specimen is complete. A non-null candidate is delivered at once, still under
                    // the lock.
                    var candidate = _accumulator.TryCompleteAfterFragmentAsync(parsed.SpecimenId, _config.GetResultIdleTimeoutMinutes()).GetAwaiter().GetResult();
                    if (candidate != null) Deliver(candidate);
                }
            }
            catch (Exception ex)
            {
                _errorLogger.LogError($"ASTM: ошибка обработки сообщения анализатора: {ex.Message}", ex, "RAErr022");
                OnStatusChanged($"Ошибка обработки сообщения анализатора: {ex.Message}");
            }
        }

        private void AnswerQuery(string sampleId)
        {
            // Only a normalized key that parses as a long, such as "12345", is looked up as
            // UritId; any other sample ID is reported as not found.
            var key = SelvarenResultAccumulator.NormalizeSpecimenKey(sampleId);
            var order = long.TryParse(key, out var uritId) ? _orderQueue.GetOrderAsync(uritId).GetAwaiter().GetResult() : null;
            if (order == null)
            {
                _errorLogger.LogWarning($"Q-запрос: заказ {sampleId} не найден", "RAErr022");
                OnStatusChanged($"Q-запрос прибора: заказ {sampleId} не найден");
                return;
            }
            OnStatusChanged($"Q-запрос прибора: заказ {uritId}");
            // This blocks the processing task until the order is sent, so the next queued analyzer
            // message waits for it.
            _workflow.SendOrderToAnalyzerAsync(order).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Отправка накопленного по таймеру тишины (и уже полных заказов, не отправленных ранее).
        /// </summary>
        public Task FlushIdleAsync()
        {
            // Task.Run moves the blocking accumulator calls and network I/O off the timer
            // callback. Exceptions are caught and logged inside, so the returned task does not
            // fault from them.
            return Task.Run(() =>
            {
                try
                {
                    lock (_accumulator.SyncRoot)
                    {
                        foreach (var candidate in _accumulator.CollectIdleReadyAsync(_config.GetResultIdleTimeoutMinutes()).GetAwaiter().GetResult())
                            Deliver(candidate);
                    }
                }
                catch (Exception ex)
                {
                    _errorLogger.LogError($"Ошибка отправки накопленных результатов: {ex.Message}", ex, "RAErr023");
                }
            });
        }

        /// <summary>
        /// HL7 на сервер; при ACK с MSA-1 = AA проба помечается отправленной, иначе буфер остаётся
        /// до следующего прохода таймера.
        /// </summary>
        private void Deliver(SelvarenFlushCandidate candidate)
        {
            // Local time down to milliseconds, 17 digits, serves as the message control ID.
            var controlId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            try
            {
                var ack = SendMllp(BuildOruMessage(candidate, controlId));
                // Takes the first MSA segment of the reply, splitting on both CR and LF so either
                // line ending works. Splitting "MSA|AA|123" on '|' gives "AA" at index 1.
                var msa = ack.Split('\r', '\n').FirstOrDefault(s => s.StartsWith("MSA|"))?.Split('|');
                // Any other code such as AE or AR, a reply without an MSA segment, or an empty
                // reply leaves the specimen unflushed for a later timer pass.
                if (msa != null && msa.Length > 1 && msa[1] == "AA")
                {
                    _accumulator.MarkFlushedAsync(candidate.SpecimenKey).GetAwaiter().GetResult();
                    OnStatusChanged($"Результаты пробы {candidate.SpecimenKey} отправлены на сервер (HL7 {controlId})");
                    return;
                }
                _errorLogger.LogWarning($"HL7: сервер не принял результаты пробы {candidate.SpecimenKey}: {ack}", "RAErr023");
                OnStatusChanged($"Сервер не принял результаты пробы {candidate.SpecimenKey}, повтор позже");
            }
            catch (Exception ex)
            {
                // Failures while connecting, writing or reading end here and likewise leave the
                // buffered results for a later pass.
                _errorLogger.LogError($"HL7: ошибка отправки результатов пробы {candidate.SpecimenKey} на {_config.AdapterHost}:{_config.AdapterPort}", ex, "RAErr023");
                OnStatusChanged($"Ошибка отправки результатов пробы {candidate.SpecimenKey}: {ex.Message}");
            }
        }

        private string BuildOruMessage(SelvarenFlushCandidate candidate, string controlId)
        {
            var result = candidate.Result;
            // MSH carries EquipmentId as the sending application and version 2.5. PID carries
            // OrderTalrolioId, or the specimen key when that is null, and OBR carries the order
            // UUID and the analysis time.
            var segments = new List<string>
            {
                $"MSH|^~\\&|{_config.EquipmentId}||||{DateTime.Now:yyyyMMddHHmmss}||ORU^R01|{controlId}|P|2.5",
                $"PID|1||{candidate.OrderTalrolioId?.ToString() ?? candidate.SpecimenKey}",
                $"OBR|1|{candidate.OrderUuid}|{candidate.SpecimenKey}||||{result.AnalysisDateTime:yyyyMMddHHmmss}"
            };
            // OBX set IDs count from 1 because three segments precede them: the first OBX is built
            // when Count is 3. Results are marked final (F), and codes the analyzer could not
            // report follow with no value and status X.
            foreach (var kvp in result.Results)
                segments.Add($"OBX|{segments.Count - 2}|ST|{kvp.Key}||{kvp.Value}||||||F");
            foreach (var code in result.UnreportableCodes)
                segments.Add($"OBX|{segments.Count - 2}|ST|{code}||||||||X");
            // Every segment, including the last one, ends with CR.
            return string.Join("\r", segments) + "\r";
        }

        /// <summary>
        /// Отправляет сообщение в рамке MLLP (0x0B … 0x1C 0x0D) и возвращает текст ответа.
        /// </summary>
        private string SendMllp(string message)
        {
            int timeoutMs = _config.TimeoutMs > 0 ? _config.TimeoutMs : 30000;
            using (var client = new TcpClient())
            {
                // The connect is bounded by the same timeout as reads and writes; on timeout the
                // using block disposes the TcpClient.
                if (!client.ConnectAsync(_config.AdapterHost, _config.AdapterPort).Wait(timeoutMs))
                    throw new TimeoutException("Таймаут подключения к серверу (HL7)");
                client.SendTimeout = client.ReceiveTimeout = timeoutMs;
                var stream = client.GetStream();
                // MLLP frame: start byte 0x0B, the UTF-8 message, then 0x1C 0x0D.
                var payload = new List<byte> { 0x0B };
                payload.AddRange(Encoding.UTF8.GetBytes(message));
                payload.AddRange(new byte[] { 0x1C, 0x0D });
                stream.Write(payload.ToArray(), 0, payload.Count);

                var reply = new List<byte>();
                var buffer = new byte[4096];
                int read;
                // Reads until the end byte 0x1C arrives or the server closes the connection. A
                // read that exceeds ReceiveTimeout throws an IOException, which is handled in
                // Deliver.
                while (!reply.Contains(0x1C) && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    reply.AddRange(buffer.Take(read));
                // Start and end bytes are removed; the trailing CR stays and does not disturb the
                // MSA split in Deliver.
                return Encoding.UTF8.GetString(reply.Where(b => b != 0x0B && b != 0x1C).ToArray());
            }
        }

        private void OnStatusChanged(string message)
        {
            // Raised on whichever thread produced the status: the transport reader, the processing
            // task or the timer.
            StatusChanged?.Invoke(this, message);
        }
    }
}
