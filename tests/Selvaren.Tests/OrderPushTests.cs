/*
 * Tests pushing orders to a TestAnalyzer: the adapter fetches an order, sends it as ASTM frames,
 * and ends its status as ACKED or ERROR. WithPushingAdapter starts only Transport and Exchange and
 * waits for the analyzer link before running the body. PushAndWait fetches the order once and
 * waits until its stored status reaches one of the given final values, then returns that status.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Selvaren.Services;
using Xunit;

namespace Selvaren.Tests
{
    public class OrderPushTests
    {
        private const string Order = "[{\"Uuid\":\"u-21\",\"UritId\":21,\"NameOfOwner\":\"Иванова\",\"NameOfAnimal\":\"Мурка\",\"ResearchRequest\":[\"ALB\",\"K\"]}]";

        private static async Task WithPushingAdapter(bool analyzerAcks, Func<TestHttpServer, SelvarenAdapterServices, TestAnalyzer, Task> body)
        {
            using (var server = new TestHttpServer())
            {
                var config = TestSupport.Config(server.BaseUrl);
                config.PushOrdersEnabled = true;
                config.TimeoutMs = 1000;
                using (var services = new SelvarenAdapterServices(config))
                {
                    // No poll timer here: the test polls itself, as the "request orders" button does.
                    services.Transport.Start();
                    services.Exchange.Start();
                    using (var analyzer = new TestAnalyzer(config.AnalyzerListenPort) { AnswerWithAck = analyzerAcks })
                    {
                        // Waits until the connection to the analyzer is open, so no push starts
                        // before it.
                        Assert.True(await TestSupport.WaitUntil(() => services.Transport.IsOpen));
                        await body(server, services, analyzer);
                    }
                }
            }
        }

        private static async Task<string> PushAndWait(bool analyzerAcks, params string[] finalStatuses)
        {
            string status = null;
            await WithPushingAdapter(analyzerAcks, async (server, services, analyzer) =>
            {
                server.Responses["/api/orders"] = Tuple.Create(200, Order);
                await services.Workflow.RequestOrdersAsync();

                // status is assigned inside the predicate, so the value returned is the one that
                // ended the wait. The ?. keeps it null while order 21 is not yet stored.
                Assert.True(await TestSupport.WaitUntil(async () =>
                    finalStatuses.Contains(status = (await services.Orders.GetOrderByUritIdAsync(21))?.Status)));
                if (analyzerAcks)
                    Assert.Contains(analyzer.Frames, f => f.Contains("O|1|21||^^^ALB\\^^^K|R|"));
            });
            return status;
        }

        [Fact]
        public async Task Pushed_order_acknowledged_by_the_analyzer_ends_acked()
        {
            // Both statuses are passed as final, so the wait ends on whichever comes first. The
            // Equal then tells the two outcomes apart instead of timing out.
            Assert.Equal("ACKED", await PushAndWait(true, "ACKED", "ERROR"));
        }

        [Fact]
        public async Task Pushed_order_without_ack_ends_in_error()
        {
            Assert.Equal("ERROR", await PushAndWait(false, "ACKED", "ERROR"));
        }

        [Fact]
        public Task Two_orders_from_overlapping_polls_are_each_pushed_once_and_acked() => WithPushingAdapter(true, async (server, services, analyzer) =>
        {
            // Appends a second order, UritId 22 with test K, by replacing the array's closing
            // "}]".
            server.Responses["/api/orders"] = Tuple.Create(200, Order.Replace("}]", "},{\"Uuid\":\"u-22\",\"UritId\":22,\"ResearchRequest\":[\"K\"]}]"));
            // The poll timer and the "request orders" button at the same moment.
            await Task.WhenAll(services.Workflow.RequestOrdersAsync(), services.Workflow.RequestOrdersAsync());

            Assert.True(await TestSupport.WaitUntil(async () =>
                (await services.Orders.GetOrderByUritIdAsync(21))?.Status == "ACKED" &&
                (await services.Orders.GetOrderByUritIdAsync(22))?.Status == "ACKED"));
            // The extra 500 ms gives a duplicate push time to arrive before counting. Each order
            // must then appear in exactly one order record.
            await Task.Delay(500);
            lock (analyzer.Frames)
            {
                Assert.Single(analyzer.Frames, f => f.Contains("O|1|21|"));
                Assert.Single(analyzer.Frames, f => f.Contains("O|1|22|"));
            }
        });
    }
}
