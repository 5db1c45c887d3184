using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selvaren.Models;
using Selvaren.Parameters;

namespace Selvaren.Astm
{
    /// <summary>
    /// Сборка ASTM-заказа (H, P, O, L) и упаковка записей в кадры E1381.
    /// </summary>
    public static class SelvarenAstmBuilder
    {
        private const int MaxFrameText = 240;

        public static string BuildOrderMessage(RequestPost order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));
            if (order.UritId <= 0) throw new ArgumentException($"Некорректный номер заказа: {order.UritId}");
            var codes = (order.ResearchRequest ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
            if (codes.Count == 0) throw new ArgumentException($"В заказе {order.UritId} нет исследований");

            var tests = string.Join("\\", codes.Select(c => "^^^" + SelvarenParameterMapper.ToNumber(c)));
            return string.Join("\r",
                $"H|\\^&|||LIS|||||||P|1|{DateTime.Now:yyyyMMddHHmmss}",
                $"P|1||{order.UritId}||{order.NameOfOwner}^{order.NameOfAnimal}||{order.BirthDate}|{order.Gender}",
                $"O|1|{order.UritId}||{tests}|R|{order.RequestDate}",
                "L|1|N");
        }

        /// <summary>
        /// Один кадр на запись: STX n текст [CR] ETX|ETB C1 C2 CR LF. Запись длиннее 240 символов
        /// делится; все куски, кроме последнего, закрываются ETB без CR. Номера кадров 1..7, 0, 1...
        /// </summary>
        public static byte[] WrapInAstmFrames(string message)
        {
            var bytes = new List<byte>();
            int frameNumber = 1;
            foreach (var record in (message ?? "").Split('\r').Where(r => r.Length > 0))
            {
                for (int start = 0; start < record.Length; start += MaxFrameText)
                {
                    bool last = start + MaxFrameText >= record.Length;
                    var text = record.Substring(start, Math.Min(MaxFrameText, record.Length - start));
                    var body = new List<byte> { (byte)('0' + frameNumber) };
                    body.AddRange(Encoding.UTF8.GetBytes(last ? text + "\r" : text));
                    body.Add(last ? (byte)0x03 : (byte)0x17);
                    bytes.Add(0x02);
                    bytes.AddRange(body);
                    bytes.AddRange(Encoding.ASCII.GetBytes(Checksum(body) + "\r\n"));
                    frameNumber = (frameNumber + 1) % 8;
                }
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Сумма байтов от номера кадра до ETX/ETB включительно по модулю 256, две hex-цифры.
        /// </summary>
        public static string Checksum(IEnumerable<byte> frameBody)
        {
            return (frameBody.Sum(b => b) % 256).ToString("X2");
        }
    }
}
