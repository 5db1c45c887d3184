/*
 * Checks that SelvarenAdapterServices.Start fetches the server's orders, stores them through
 * Orders and queues them in OrderQueue. It also checks that only one request is made right after
 * start.
 */
using System.Threading.Tasks;
using Selvaren.Services;
using Xunit;

namespace Selvaren.Tests
{
    public class OrderPollTests
    {
        [Fact]
        public async Task Polled_orders_are_stored_and_queued()
        {
            using (var server = new TestHttpServer())
            {
                server.Responses["/api/orders"] = System.Tuple.Create(200,
                    "[{\"Uuid\":\"u-7\",\"UritId\":7,\"NameOfAnimal\":\"Барсик\",\"ResearchRequest\":[\"ALB\",\"CHE\"]}]");
                using (var services = new SelvarenAdapterServices(TestSupport.Config(server.BaseUrl)))
                {
                    services.Start();
                    Assert.True(await TestSupport.WaitUntil(() => services.OrderQueue.ContainsOrder(7)));

                    var stored = await services.Orders.GetOrderByUritIdAsync(7);
                    Assert.Equal("Барсик", stored.NameOfAnimal);
                    Assert.Equal(new[] { "ALB", "CHE" }, stored.ResearchRequest);
                    // One poll at start; the timer's first one comes an interval later.
                    await Task.Delay(300);
                    // Assert.Single with a value fails if the request list holds this path more
                    // than once. A second poll within the 300 ms would therefore fail the test.
                    Assert.Single(server.Requests, "/api/orders?equipmentId=EQ-TEST-1");
                }
            }
        }
    }
}
