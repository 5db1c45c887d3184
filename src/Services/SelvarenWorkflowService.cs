/*
 * Drives the order exchange between the server and the analyzer. After Start, a timer and an
 * immediate first call run PollServerAsync. Each poll fetches pending orders, queues those not
 * already present, and, when push is enabled, starts an ASTM send for each new one. A send moves
 * the order's queue status to SENT and then to ACKED or ERROR, following an ENQ, frame-by-frame,
 * EOT handshake. Two single-slot semaphores let only one poll and one analyzer handshake run at a
 * time. Progress, statistics and errors go out through events; errors are also written to the
 * error logger together with configuration context.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Selvaren.Astm;
using Selvaren.Clients;
using Selvaren.Communication;
using Selvaren.Configuration;
using Selvaren.Core.Data;
using Selvaren.Data;
using EasyAnalyzerGateway.Core.Logging;
using Selvaren.Models;
using Selvaren.Parsers;
using Selvaren.Services;

namespace Selvaren.Services
{
    /// <summary>
    /// Рабочий процесс Braritec 200
    /// </summary>
    public class SelvarenWorkflowService : IDisposable
    {
        private readonly SelvarenConfiguration _config;
        private readonly ServerApiClient _serverClient;
        private readonly OrderQueueManager _orderQueue;
        private readonly IAstmOrderSender _astmSender;
        private readonly IOrderRepository _orderRepository;
        private readonly ErrorLogger _errorLogger;

        private System.Threading.Timer _pollingTimer;
        /// <summary>
        /// Checked by the timer callback, so a tick that fires after Stop does nothing.
        /// </summary>
        private bool _isRunning = false;

        public bool IsRunning => _isRunning;

        // Счётчик активных отправок на анализатор
        private readonly object _sendLock = new object();
        /// <summary>
        /// Counts sends that are waiting for the gate as well as the one in progress; it is guarded
        /// by _sendLock.
        /// </summary>
        private int _activeSendCount = 0;
        // One handshake at a time on the analyzer connection, and one poll at a time.
        private readonly System.Threading.SemaphoreSlim _sendGate = new System.Threading.SemaphoreSlim(1, 1);
        private readonly System.Threading.SemaphoreSlim _pollGate = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Raised on whichever thread reports the status, often a thread-pool thread.
        /// </summary>
        public event EventHandler<string> StatusChanged;
        /// <summary>
        /// Raised from a thread-pool task after the queue statistics have been read.
        /// </summary>
        public event EventHandler<OrderQueueStatistics> StatisticsChanged;
        public event EventHandler<(Exception Exception, ErrorContext Context)> ErrorOccurredWithContext;

        public SelvarenWorkflowService(
            SelvarenConfiguration config,
            ServerApiClient serverClient,
            OrderQueueManager orderQueue,
            IAstmOrderSender astmSender,
            IOrderRepository orderRepository,
            ErrorLogger errorLogger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _serverClient = serverClient ?? throw new ArgumentNullException(nameof(serverClient));
            _orderQueue = orderQueue ?? throw new ArgumentNullException(nameof(orderQueue));
            _astmSender = astmSender ?? throw new ArgumentNullException(nameof(astmSender));
            _orderRepository = orderRepository ?? throw new ArgumentNullException(nameof(orderRepository));
            _errorLogger = errorLogger ?? throw new ArgumentNullException(nameof(errorLogger));
        }

        /// <summary>
        /// Запуск рабочего процесса
        /// </summary>
        public void Start()
        {
            // Calling Start again does nothing. Without a server URL the service stays stopped and
            // only reports that.
            if (_isRunning) return;

            if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
            {
                OnStatusChanged("URL сервера не задан — опрос отключён");
                return;
            }

            _isRunning = true;

            // Запускаем периодический опрос
            var pollingInterval = GetPollingIntervalMs();
            // The first poll runs below; the timer takes over one interval later.
            _pollingTimer = new System.Threading.Timer(OnPollingTimer, null, pollingInterval, pollingInterval);

            OnStatusChanged("Опрос сервера запущен");

            // Сразу выполняем первый опрос
            _ = System.Threading.Tasks.Task.Run(() => PollServerAsync());
        }

        /// <summary>
        /// Остановка рабочего процесса
        /// </summary>
        public void Stop()
        {
            // Only stops new ticks. A poll or send that is already running finishes on its own.
            if (!_isRunning) return;

            _isRunning = false;
            _pollingTimer?.Dispose();
            _pollingTimer = null;

            OnStatusChanged("Рабочий процесс остановлен");
        }

        /// <summary>
        /// Examples: 3 seconds becomes 30000 ms, 10 seconds becomes 10000 ms, and 600 seconds is
        /// capped at 300000 ms.
        /// </summary>
        private int GetPollingIntervalMs()
        {
            // Интервал опроса сервера в секундах -> миллисекунды
            var intervalSeconds = _config.PollingIntervalSeconds;
            if (intervalSeconds < 5) intervalSeconds = 30; // Меньше 5 секунд — 30 секунд по умолчанию
            if (intervalSeconds > 300) intervalSeconds = 300; // Максимум 5 минут

            return intervalSeconds * 1000;
        }

        private void OnPollingTimer(object state)
        {
            if (!_isRunning) return;
            _ = System.Threading.Tasks.Task.Run(() => PollServerAsync());
        }

        /// <summary>
        /// Публичный метод для запроса заданий с сервера.
        /// </summary>
        public async System.Threading.Tasks.Task<ServerResponse<List<RequestPost>>> RequestOrdersAsync()
        {
            return await PollServerAsync();
        }

        /// <summary>
        /// Опрос сервера на наличие новых заданий
        /// </summary>
        private async System.Threading.Tasks.Task<ServerResponse<List<RequestPost>>> PollServerAsync()
        {
            // Overlapping timer ticks and manual requests queue up here instead of fetching the
            // same orders at the same time.
            await _pollGate.WaitAsync();
            try
            {
                OnStatusChanged("Опрос сервера...");

                var response = await _serverClient.GetPendingOrdersAsync();

                if (!response.IsSuccess)
                {
                    var responseMessage = string.IsNullOrWhiteSpace(response.Message)
                        ? "Неизвестная ошибка"
                        : response.Message;
                    var logMessage =
                        $"Ошибка опроса сервера заказов. HTTP={response.StatusCode}, URL={_config?.ServerBaseUrl ?? "N/A"}, Message={responseMessage}";

                    // Client errors (4xx) are logged as warnings. Every other failure, including
                    // 5xx and a status of 0, is logged as an error. Processing then goes on to the
                    // statistics update and returns the response.
                    if (response.StatusCode >= 400 && response.StatusCode < 500)
                        _errorLogger.LogWarning(logMessage, "RAErr015");
                    else
                        _errorLogger.LogError(logMessage, "RAErr015");

                    OnStatusChanged($"Ошибка опроса сервера: {responseMessage}");
                }

                if (response.IsSuccess && response.Data != null && response.Data.Count > 0)
                {
                    // Добавляем новые задания в очередь
                    foreach (var order in response.Data)
                    {
                        // Проверяем, не добавлено ли уже задание
                        if (!_orderQueue.ContainsOrder(order.UritId))
                        {
                            try
                            {
                                // The push starts only after the add succeeds, so an order that
                                // failed to queue is never sent.
                                await _orderQueue.AddOrderAsync(order);
                                OnStatusChanged("Добавлено задание: " + order.Uuid);

                                if (_config.PushOrdersEnabled)
                                {
                                    // Отправляем задание на анализатор в фоне
                                    _ = System.Threading.Tasks.Task.Run(() => SendOrderToAnalyzerAsync(order));
                                }
                                else
                                {
                                    // Задание остаётся в очереди и ждёт Q-запроса прибора.
                                    OnStatusChanged($"Заказ {order.UritId} в очереди, ожидает Q-запроса прибора (push выключен)");
                                }
                            }
                            catch (DatabaseException dbEx)
                            {
                                OnError(dbEx, new ErrorContext
                                {
                                    ErrorCode = dbEx.ErrorCode,
                                    Uuid = order.Uuid,
                                    TalrolioId = order.UritId
                                });
                            }
                            catch (Exception ex)
                            {
                                OnError(ex, new ErrorContext
                                {
                                    ErrorCode = "RAErr017",
                                    Uuid = order.Uuid,
                                    TalrolioId = order.UritId
                                });
                            }
                        }
                    }
                }

                // Statistics are refreshed after both successful and failed polls.
                OnStatisticsChanged();
                return response;
            }
            catch (Exception ex)
            {
                OnError(ex, new ErrorContext { ErrorCode = "RAErr015" });
                return new ServerResponse<List<RequestPost>>
                {
                    IsSuccess = false,
                    StatusCode = 0,
                    Data = new List<RequestPost>(),
                    Message = ex.Message
                };
            }
            finally
            {
                _pollGate.Release();
            }
        }

        /// <summary>
        /// Отправка задания на анализатор (ASTM-фреймы по TCP)
        /// </summary>
        public async System.Threading.Tasks.Task SendOrderToAnalyzerAsync(RequestPost order)
        {
            lock (_sendLock)
            {
                // Incremented before waiting on the gate, and decremented in finally on every exit
                // path.
                _activeSendCount++;
            }

            await _sendGate.WaitAsync();
            try
            {
                OnStatusChanged($"Отправка задания {order.Uuid} на анализатор...");

                // 1. Обновляем статус в очереди
                try
                {
                    // SENT is written before the connection check. If this write fails with a
                    // database error, the method returns and leaves the status unchanged.
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "SENT");
                }
                catch (DatabaseException dbEx)
                {
                    OnError(dbEx, new ErrorContext
                    {
                        ErrorCode = dbEx.ErrorCode,
                        Uuid = order.Uuid,
                        TalrolioId = order.UritId
                    });
                    return;
                }

                // 2. Проверяем подключение к анализатору
                if (!_astmSender.IsAvailable)
                {
                    const string connError = "Анализатор не подключен (TCP)";
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", connError);
                    OnError(new InvalidOperationException(connError), new ErrorContext
                    {
                        ErrorCode = "RAErr021",
                        Uuid = order.Uuid,
                        TalrolioId = order.UritId
                    });
                    return;
                }

                // 3. Конвертируем RequestPost в ASTM-сообщение
                string orderMessage;
                try
                {
                    orderMessage = SelvarenAstmBuilder.BuildOrderMessage(order);
                }
                catch (Exception ex)
                {
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", ex.Message);
                    OnError(ex, new ErrorContext
                    {
                        ErrorCode = "RAErr020",
                        Uuid = order.Uuid,
                        TalrolioId = order.UritId
                    });
                    return;
                }

                // 4. Оборачиваем в ASTM-фреймы
                byte[] astmBytes;
                try
                {
                    astmBytes = SelvarenAstmBuilder.WrapInAstmFrames(orderMessage);
                }
                catch (Exception ex)
                {
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", ex.Message);
                    OnError(ex, new ErrorContext
                    {
                        ErrorCode = "RAErr020",
                        Uuid = order.Uuid,
                        TalrolioId = order.UritId
                    });
                    return;
                }

                // 5. Handshake: ENQ → ждём ACK → блоки → ждём ACK → EOT
                int timeoutMs = _config.TimeoutMs > 0 ? _config.TimeoutMs : 30000;

                bool ackReceived = await _astmSender.SendEnqAndWaitForAckAsync(timeoutMs);
                if (!ackReceived)
                {
                    const string ackErr = "Таймаут ожидания ACK после ENQ";
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", ackErr);
                    OnError(new TimeoutException(ackErr), new ErrorContext
                    {
                        ErrorCode = "RAErr021",
                        Uuid = order.Uuid,
                        TalrolioId = order.UritId,
                        AstmMessage = astmBytes
                    });
                    return;
                }

                // Each frame is sent and acknowledged on its own. If no complete frame is found,
                // no block is sent and the code goes straight to EOT.
                var blocks = SplitIntoBlocks(astmBytes);
                foreach (var block in blocks)
                {
                    ackReceived = await _astmSender.SendBlockAndWaitForAckAsync(block, timeoutMs);
                    if (!ackReceived)
                    {
                        const string ackErr = "Таймаут ожидания ACK после блока ASTM";
                        await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", ackErr);
                        OnError(new TimeoutException(ackErr), new ErrorContext
                        {
                            ErrorCode = "RAErr021",
                            Uuid = order.Uuid,
                            TalrolioId = order.UritId,
                            AstmMessage = astmBytes
                        });
                        return;
                    }
                }

                bool eotSent = await _astmSender.SendEotAsync();
                if (!eotSent)
                {
                    const string eotErr = "Не удалось отправить EOT после ASTM-сообщения";
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", eotErr);
                    OnError(new InvalidOperationException(eotErr), new ErrorContext
                    {
                        ErrorCode = "RAErr021",
                        Uuid = order.Uuid,
                        TalrolioId = order.UritId,
                        AstmMessage = astmBytes
                    });
                    return;
                }

                // ACKED is written only after EOT has gone out.
                await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ACKED");
                OnStatusChanged($"Задание {order.Uuid} подтверждено анализатором");
                OnStatisticsChanged();
            }
            catch (Exception ex)
            {
                // The status write is wrapped so that a second failure cannot hide the original
                // exception, which is then reported as RAErr016.
                try
                {
                    await _orderQueue.UpdateOrderStatusAsync(order.UritId, "ERROR", ex.Message);
                }
                catch (Exception) { }

                OnError(ex, new ErrorContext
                {
                    ErrorCode = "RAErr016",
                    Uuid = order.Uuid,
                    TalrolioId = order.UritId
                });
            }
            finally
            {
                lock (_sendLock)
                {
                    _activeSendCount--;
                }
                _sendGate.Release();
            }
        }

        /// <summary>
        /// Scans for STX (0x02), then for ETB (0x17) or ETX (0x03) followed three and four bytes
        /// later by CR LF; in ASTM framing the two bytes in between are checksum characters. Each
        /// block runs from STX to LF inclusive. For example, STX at 0, ETX at 10, CR at 13 and LF
        /// at 14 give a 15-byte block, and the scan resumes at 15. Bytes outside frames are
        /// skipped, and a frame with no valid ending stops the scan.
        /// </summary>
        private static List<byte[]> SplitIntoBlocks(byte[] astmBytes)
        {
            var blocks = new List<byte[]>();
            int i = 0;

            while (i < astmBytes.Length)
            {
                if (astmBytes[i] != 0x02) { i++; continue; }

                bool foundEnd = false;
                // The bound keeps the reads at j + 3 and j + 4 inside the array.
                for (int j = i + 1; j < astmBytes.Length - 4; j++)
                {
                    if ((astmBytes[j] == 0x17 || astmBytes[j] == 0x03) &&
                        astmBytes[j + 3] == 0x0D && astmBytes[j + 4] == 0x0A)
                    {
                        int blockLen = (j - i) + 5;
                        var block = new byte[blockLen];
                        Array.Copy(astmBytes, i, block, 0, blockLen);
                        blocks.Add(block);
                        i = j + 5;
                        foundEnd = true;
                        break;
                    }
                }

                if (!foundEnd) break;
            }

            return blocks;
        }

        /// <summary>
        /// Reads the statistics on a background task so the caller is not held up. A failure to
        /// read them is reported as RAErr018.
        /// </summary>
        private void OnStatisticsChanged()
        {
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var stats = await _orderQueue.GetStatisticsAsync();
                    StatisticsChanged?.Invoke(this, stats);
                }
                catch (Exception ex)
                {
                    OnError(ex, new ErrorContext { ErrorCode = "RAErr018" });
                }
            });
        }

        private void OnStatusChanged(string message)
        {
            StatusChanged?.Invoke(this, message);
        }

        private void OnError(Exception ex, ErrorContext context)
        {
            var contextDetails = BuildErrorContextDetails(context);
            var logMsg = $"{ex.Message}{contextDetails}";

            // A database exception is logged with its extended message. A null context still
            // produces a non-null context in the raised event.
            if (ex is DatabaseException dbEx)
                _errorLogger.LogError($"{dbEx.GetExtendedMessage()}{contextDetails}", dbEx, context?.ErrorCode);
            else
                _errorLogger.LogError(logMsg, ex, context?.ErrorCode);

            ErrorOccurredWithContext?.Invoke(this, (ex, context ?? new ErrorContext()));
        }

        /// <summary>
        /// Appends the server URL, listen port, push flag and timeout, then the error context
        /// fields, using "N/A" for missing values. The ASTM message is logged as its byte count
        /// only.
        /// </summary>
        private string BuildErrorContextDetails(ErrorContext context)
        {
            var details = new System.Text.StringBuilder();
            details.Append(" | Context:");
            details.AppendFormat(" ServerBaseUrl={0};", string.IsNullOrWhiteSpace(_config?.ServerBaseUrl) ? "N/A" : _config.ServerBaseUrl);
            details.AppendFormat(" ListenPort={0};", _config != null ? _config.AnalyzerListenPort.ToString() : "N/A");
            details.AppendFormat(" PushOrders={0};", (_config != null && _config.PushOrdersEnabled) ? "on" : "off");
            details.AppendFormat(" TimeoutMs={0};", _config != null ? _config.TimeoutMs.ToString() : "N/A");

            if (context != null)
            {
                details.AppendFormat(" ErrorCode={0};", string.IsNullOrWhiteSpace(context.ErrorCode) ? "N/A" : context.ErrorCode);
                details.AppendFormat(" Uuid={0};", string.IsNullOrWhiteSpace(context.Uuid) ? "N/A" : context.Uuid);
                details.AppendFormat(" TalrolioId={0};", context.TalrolioId.HasValue ? context.TalrolioId.Value.ToString() : "N/A");
                details.AppendFormat(" AstmBytes={0};", context.AstmMessage != null ? context.AstmMessage.Length.ToString() : "0");
            }

            return details.ToString();
        }

        /// <summary>
        /// Among the injected dependencies, only the server client is disposed here.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _serverClient?.Dispose();
        }

        /// <summary>
        /// Контекст ошибки для расширенного логирования
        /// </summary>
        public class ErrorContext
        {
            /// <summary>
            /// Either one of the RAErr codes set in this class or the code carried by a
            /// DatabaseException.
            /// </summary>
            public string ErrorCode { get; set; }
            public string Uuid { get; set; }
            public long? TalrolioId { get; set; }
            public byte[] AstmMessage { get; set; }
        }
    }
}
