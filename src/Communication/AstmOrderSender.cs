using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selvaren.Communication
{
    /// <summary>
    /// Отправка ASTM-заказов анализатору через транспорт (ENQ → ACK → блок → ACK → EOT).
    /// ACK анализатора передаётся сюда потребителем входящих данных через TryConsumeAck.
    /// </summary>
    public class AstmOrderSender : IAstmOrderSender
    {
        private const byte ASTM_ACK = 6;
        private const byte ASTM_ENQ = 5;
        private const byte ASTM_EOT = 4;

        private readonly IAnalyzerTransport _transport;
        /// <summary>
        /// Holds at most one outstanding ACK wait; null means nothing is waiting. Every access goes
        /// through _lock.
        /// </summary>
        private TaskCompletionSource<bool> _pendingAckTcs;
        private readonly object _lock = new object();

        public bool IsAvailable => _transport != null && _transport.IsOpen;

        public AstmOrderSender(IAnalyzerTransport transport)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        /// <summary>
        /// Если ожидается ACK и первый байт данных — ACK, завершает ожидание успехом и
        /// возвращает в remaining оставшиеся байты.
        /// </summary>
        public bool TryConsumeAck(byte[] data, out byte[] remaining)
        {
            remaining = data;
            lock (_lock)
            {
                // With no wait in progress, the data is left untouched for the normal receive
                // path.
                if (_pendingAckTcs == null || data == null || data.Length == 0)
                    return false;
                // Only the first byte is inspected. Any other byte leaves the wait running until
                // its timeout.
                if (data[0] == ASTM_ACK)
                {
                    // Cleared before completing: the waiter's continuation may run inline here
                    // and register the next wait, which must not be wiped afterwards.
                    var tcs = _pendingAckTcs;
                    _pendingAckTcs = null;
                    tcs.TrySetResult(true);
                    // For example, three bytes starting with ACK leave the two that follow. A lone
                    // ACK gives an empty array, never null.
                    remaining = data.Length > 1 ? Subarray(data, 1, data.Length - 1) : new byte[0];
                    return true;
                }
            }
            return false;
        }

        private static byte[] Subarray(byte[] arr, int start, int length)
        {
            var result = new byte[length];
            Array.Copy(arr, start, result, 0, length);
            return result;
        }

        /// <summary>
        /// Отправляет ENQ и ждёт ACK в пределах таймаута. Возвращает false, если транспорт
        /// недоступен, ожидание уже идёт, произошла ошибка отправки или истёк таймаут.
        /// </summary>
        public async Task<bool> SendEnqAndWaitForAckAsync(int timeoutMs)
        {
            if (!IsAvailable)
                return false;

            TaskCompletionSource<bool> tcs;
            lock (_lock)
            {
                // A second send while one is waiting fails at once instead of taking over the
                // first caller's ACK.
                if (_pendingAckTcs != null)
                    return false;
                // The wait is registered before ENQ goes out, so an ACK arriving straight after
                // SendData is not lost.
                tcs = _pendingAckTcs = new TaskCompletionSource<bool>();
            }

            try
            {
                var enq = new[] { ASTM_ENQ };
                _transport.SendData(enq);
                OnDataSent(enq);

                using (var cts = new CancellationTokenSource(timeoutMs))
                {
                    var timeoutTask = Task.Delay(timeoutMs, cts.Token);
                    var completed = await Task.WhenAny(tcs.Task, timeoutTask);
                    if (completed == tcs.Task)
                    {
                        // Cancelling stops the pending delay once the ACK has won.
                        cts.Cancel();
                        // The task has already completed here, so Result does not block.
                        return tcs.Task.Result;
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                // Send failures end as false rather than as an exception to the caller.
                return false;
            }
            finally
            {
                lock (_lock)
                {
                    // Runs on every exit, including timeout and send failure, so the next send can
                    // start. Only this call's own wait is cleared; one that a later send has
                    // registered since is left running.
                    // After a timeout, a late ACK finds no wait and stays in the incoming data.
                    if (_pendingAckTcs == tcs)
                    {
                        tcs.TrySetResult(false);
                        _pendingAckTcs = null;
                    }
                }
            }
        }

        /// <summary>
        /// Отправляет готовый блок записей и ждёт ACK в пределах таймаута. Возвращает false,
        /// если транспорт недоступен, блок пуст, ожидание уже идёт, произошла ошибка или истёк таймаут.
        /// </summary>
        public async Task<bool> SendBlockAndWaitForAckAsync(byte[] block, int timeoutMs)
        {
            if (!IsAvailable || block == null || block.Length == 0)
                return false;

            TaskCompletionSource<bool> tcs;
            lock (_lock)
            {
                if (_pendingAckTcs != null)
                    return false;
                tcs = _pendingAckTcs = new TaskCompletionSource<bool>();
            }

            try
            {
                _transport.SendData(block);
                OnDataSent(block);

                using (var cts = new CancellationTokenSource(timeoutMs))
                {
                    var timeoutTask = Task.Delay(timeoutMs, cts.Token);
                    var completed = await Task.WhenAny(tcs.Task, timeoutTask);
                    if (completed == tcs.Task)
                    {
                        cts.Cancel();
                        return tcs.Task.Result;
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                lock (_lock)
                {
                    if (_pendingAckTcs == tcs)
                    {
                        tcs.TrySetResult(false);
                        _pendingAckTcs = null;
                    }
                }
            }
        }

        public Task<bool> SendEotAsync()
        {
            // EOT ends the exchange without waiting for any reply; the returned task is already
            // complete.
            if (!IsAvailable)
                return Task.FromResult(false);
            try
            {
                var eot = new[] { ASTM_EOT };
                _transport.SendData(eot);
                OnDataSent(eot);
                return Task.FromResult(true);
            }
            catch
            {
                return Task.FromResult(false);
            }
        }

        private void OnDataSent(byte[] data)
        {
            var handler = DataSent;
            if (handler != null && data != null && data.Length > 0)
            {
                // Subscribers get their own copy, so they cannot change the caller's buffer.
                // Nothing is raised for empty data.
                var copy = new byte[data.Length];
                Array.Copy(data, copy, data.Length);
                handler(this, copy);
            }
        }

        public event EventHandler<byte[]> DataSent;
    }
}
