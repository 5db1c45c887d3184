/*
 * Checks how ServerApiClient reports failures: a canned 503 from a loopback TestHttpServer, and a
 * refused connection. Each case asserts the returned response's status code, message and data
 * rather than expecting an exception.
 */
using System;
using System.Threading.Tasks;
using Selvaren.Clients;
using Xunit;

namespace Selvaren.Tests
{
    public class ServerApiClientTests
    {
        [Fact]
        public async Task Non_success_status_is_reported_with_code_and_body()
        {
            using (var server = new TestHttpServer())
            using (var client = new ServerApiClient(TestSupport.Config(server.BaseUrl)))
            {
                // Only the orders path has a canned answer, so the connection test's request falls
                // through to the server's 404 default.
                server.Responses["/api/orders"] = Tuple.Create(503, "maintenance");

                var orders = await client.GetPendingOrdersAsync();
                var ping = await client.TestConnectionAsync();

                Assert.False(orders.IsSuccess);
                Assert.Equal(503, orders.StatusCode);
                Assert.Equal("maintenance", orders.Message);
                Assert.Null(orders.Data);
                Assert.Equal(404, ping.StatusCode);
            }
        }

        [Fact]
        public async Task Unreachable_server_gives_status_zero()
        {
            // Nothing listens on the port FreePort has just released, so the request fails and the
            // client reports status 0.
            using (var client = new ServerApiClient(TestSupport.Config($"http://127.0.0.1:{TestSupport.FreePort()}")))
            {
                var response = await client.GetPendingOrdersAsync();

                Assert.False(response.IsSuccess);
                Assert.Equal(0, response.StatusCode);
                Assert.False(string.IsNullOrEmpty(response.Message));
            }
        }
    }
}
