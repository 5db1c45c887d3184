/*
 * Contract for sending an ASTM order to an analyzer one handshake step at a time, with ACK
 * detection on incoming bytes and an event for sent data.
 */
using System;
using System.Threading.Tasks;

namespace Selvaren.Communication
{
    /// <summary>
    /// Отправка ASTM-заказов анализатору (ENQ → ACK → блок → ACK → EOT).
    /// </summary>
    public interface IAstmOrderSender
    {
        bool IsAvailable { get; }
        bool TryConsumeAck(byte[] data, out byte[] remaining);
        Task<bool> SendEnqAndWaitForAckAsync(int timeoutMs);
        Task<bool> SendBlockAndWaitForAckAsync(byte[] block, int timeoutMs);
        Task<bool> SendEotAsync();
        event EventHandler<byte[]> DataSent;
    }
}
