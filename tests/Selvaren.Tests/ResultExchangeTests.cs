/*
 * Each test joins SelvarenAdapterServices with a TestMllpServer on AdapterPort and a TestAnalyzer
 * on AnalyzerListenPort. Order 31 for ALB and CHE is queued before the analyzer connects. Results
 * are buffered per specimen in ResultBuffer and must leave as one HL7 message, and queries must be
 * answered with order frames. The tests also cover the link layer's ACK and NAK, and
 * FlushIdleAsync, the sweep that resends refused specimens and sends silent ones.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Selvaren.Data;
using Selvaren.Models;
using Selvaren.Services;
using Xunit;

namespace Selvaren.Tests
{
    /// <summary>
    /// Analyzer messages in, HL7 out: the adapter's services as MainForm joins them, a test
    /// analyzer on the analyzer port and a test HL7 receiver on the adapter port.
    /// </summary>
    public class ResultExchangeTests
    {
        private static async Task WithAdapter(Func<SelvarenAdapterServices, TestMllpServer, TestAnalyzer, Task> body)
        {
            var config = TestSupport.Config();
            using (var lis = new TestMllpServer(config.AdapterPort))
            using (var services = new SelvarenAdapterServices(config))
            {
                services.Transport.Start();
                services.Exchange.Start();
                await services.OrderQueue.AddOrderAsync(new RequestPost { UritId = 31, Uuid = "u-31", ResearchRequest = new[] { "ALB", "CHE" }.ToList() });
                using (var analyzer = new TestAnalyzer(config.AnalyzerListenPort))
                    await body(services, lis, analyzer);
            }
        }

        /// <summary>
        /// Wraps the given result records in a header, a patient record, an order record for the
        /// specimen and a terminator.
        /// </summary>
        private static Task SendResults(TestAnalyzer analyzer, string specimen, params string[] results) =>
            analyzer.SendMessage(new[] { "H|\\^&|||Analyzer", "P|1", "O|1|" + specimen }.Concat(results).Concat(new[] { "L|1|N" }).ToArray());

        /// <summary>
        /// WaitUntil polls ResultBuffer until the specimen is marked as sent.
        /// </summary>
        private static Task<bool> Sent(SelvarenAdapterServices services, string specimen) =>
            TestSupport.WaitUntil(() => services.ResultBuffer.WasSentAsync(specimen));

        [Fact]
        public Task Results_in_two_messages_go_out_as_one_hl7_message() => WithAdapter(async (services, lis, analyzer) =>
        {
            // Codes 30 and 81 map to ALB and CHE, as the OBX rows below show. Both of order 31's
            // tests are present only after the second message, and one HL7 message must carry both
            // rows, numbered 1 and 2 in arrival order.
            await SendResults(analyzer, "31", "R|1|^^^30|32.5|g/L");
            await SendResults(analyzer, "31", "R|1|^^^81|5400|U/L");

            Assert.True(await Sent(services, "31"));
            var message = Assert.Single(lis.Messages);
            Assert.StartsWith("MSH|^~\\&|EQ-TEST-1||||", message);
            // PID carries the specimen, and OBR carries the order's Uuid followed by the specimen.
            Assert.Contains("\rPID|1||31\rOBR|1|u-31|31||||", message);
            Assert.Contains("\rOBX|1|ST|ALB||32.5||||||F\rOBX|2|ST|CHE||5400||||||F\r", message);
        });

        [Fact]
        public Task Query_for_a_queued_order_is_answered_with_its_frames() => WithAdapter(async (services, lis, analyzer) =>
        {
            // No queued order matches 999, so that query gets no frames. ^0031 still finds order
            // 31, so leading zeros in the queried id do not prevent the match.
            await analyzer.SendMessage("H|\\^&", "Q|1|^999||^^^ALL", "L|1|N");
            await analyzer.SendMessage("H|\\^&", "Q|1|^0031||^^^ALL", "L|1|N");

            Assert.True(await TestSupport.WaitUntil(async () => (await services.Orders.GetOrderByUritIdAsync(31)).Status == "ACKED"));
            lock (analyzer.Frames)
            {
                Assert.Contains(analyzer.Frames, f => f.Contains("O|1|31||^^^ALB\\^^^CHE|R|"));
                Assert.DoesNotContain(analyzer.Frames, f => f.Contains("999"));
            }
        });

        [Fact]
        public Task Link_layer_naks_a_bad_checksum_and_joins_a_frame_split_across_reads() => WithAdapter(async (services, lis, analyzer) =>
        {
            // ENQ (0x05) must be answered with ACK (0x06).
            Assert.Equal(0x06, await analyzer.Exchange(new byte[] { 0x05 }));
            var bad = TestAnalyzer.Frame(1, "H|\\^&");
            // Changes the last checksum character ('0' to '1', any other to '0'), so the frame no
            // longer matches its checksum and gets NAK (0x15).
            bad[bad.Length - 3] = (byte)(bad[bad.Length - 3] == (byte)'0' ? '1' : '0');
            Assert.Equal(0x15, await analyzer.Exchange(bad));

            var good = TestAnalyzer.Frame(1, "H|\\^&");
            // Sends the first four bytes, waits, then sends the rest. The ACK shows that the two
            // reads were joined into one frame.
            await analyzer.Write(good.Take(4).ToArray());
            await Task.Delay(100);
            Assert.Equal(0x06, await analyzer.Exchange(good.Skip(4).ToArray()));
        });

        [Fact]
        public Task Unreportable_result_goes_out_as_obx_status_x() => WithAdapter(async (services, lis, analyzer) =>
        {
            // The value --- for CHE must go out as an OBX with an empty value and result status X,
            // not F.
            await SendResults(analyzer, "31", "R|1|^^^30|32.5|g/L", "R|2|^^^81|---|U/L");

            Assert.True(await Sent(services, "31"));
            Assert.EndsWith("\rOBX|1|ST|ALB||32.5||||||F\rOBX|2|ST|CHE||||||||X\r", Assert.Single(lis.Messages));
        });

        [Fact]
        public Task Refused_delivery_stays_buffered_until_a_sweep_delivers_it_and_late_fragments_are_dropped() => WithAdapter(async (services, lis, analyzer) =>
        {
            // With AE the LIS refuses the message, so both fragments stay buffered and the
            // specimen is not marked as sent.
            lis.AckCode = "AE";
            await SendResults(analyzer, "31", "R|1|^^^30|32.5|g/L", "R|2|^^^81|5400|U/L");
            Assert.True(await TestSupport.WaitUntil(() => { lock (lis.Messages) return lis.Messages.Count == 1; }));
            Assert.False(await services.ResultBuffer.WasSentAsync("31"));
            Assert.Equal(2, (await services.ResultBuffer.GetFragmentsAsync("31")).Count);

            lis.AckCode = "AA";
            // After the LIS is set back to AA, one sweep resends the buffered specimen, marks it
            // sent and clears its fragments.
            await services.Exchange.FlushIdleAsync();
            Assert.True(await services.ResultBuffer.WasSentAsync("31"));
            Assert.Empty(await services.ResultBuffer.GetFragmentsAsync("31"));

            // A result arriving after the specimen was sent is neither buffered nor sent. The LIS
            // still holds only the refused message and the resent one.
            await SendResults(analyzer, "31", "R|1|^^^30|99|g/L");
            await Task.Delay(500);
            Assert.Empty(await services.ResultBuffer.GetFragmentsAsync("31"));
            Assert.Equal(2, lis.Messages.Count);
        });

        [Fact]
        public Task Idle_sweep_sends_an_incomplete_order_after_the_silence() => WithAdapter(async (services, lis, analyzer) =>
        {
            // Specimen 31 was last heard 11 minutes ago and specimen 77 only 9. Only 31 must be
            // swept, so the idle limit lies between those two ages; 31 is sent with ALB alone,
            // though its order also asks for CHE.
            var received = DateTime.Now.AddMinutes(-11);
            await services.ResultBuffer.UpsertFragmentAsync(new SelvarenResultBufferRow
            {
                SpecimenId = "31", TestCode = "ALB", AdapterKey = "ALB", Value = "32.5", ReceivedAt = received
            });
            await services.ResultBuffer.UpsertFragmentAsync(new SelvarenResultBufferRow
            {
                SpecimenId = "77", TestCode = "ALB", AdapterKey = "ALB", Value = "30", ReceivedAt = DateTime.Now.AddMinutes(-9)
            });

            await services.Exchange.FlushIdleAsync();

            var message = Assert.Single(lis.Messages);
            Assert.Contains("\rOBX|1|ST|ALB||32.5||||||F\r", message);
            // The analysis time is the last fragment's receipt, not the sweep's own time.
            Assert.Contains("\rOBR|1|u-31|31||||" + received.ToString("yyyyMMddHHmmss") + "\r", message);
            Assert.False(await services.ResultBuffer.WasSentAsync("77"));
        });
    }
}
