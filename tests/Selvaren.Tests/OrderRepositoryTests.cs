/*
 * Exercises OrderRepository on a SelvarenDatabaseManager at the test config's DatabasePath. It
 * covers re-saving an order, status counts, new-order listing, paging and the limit of 100 stored
 * orders. The exact totals asserted assume the repository starts with no orders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selvaren.Data;
using Selvaren.Models;
using Xunit;

namespace Selvaren.Tests
{
    public class OrderRepositoryTests
    {
        private static OrderRepository NewRepository() =>
            new OrderRepository(new SelvarenDatabaseManager(TestSupport.Config().DatabasePath));

        /// <summary>
        /// The Uuid follows from the id, so 7 gives "u-7".
        /// </summary>
        private static RequestPost Order(long id, params string[] tests) =>
            new RequestPost { UritId = id, Uuid = "u-" + id, ResearchRequest = tests.ToList() };

        [Fact]
        public async Task Saving_again_replaces_the_tests_and_resets_the_status()
        {
            var repository = NewRepository();
            await repository.SaveOrderAsync(Order(1, "ALB", "CHE", "K"));
            await repository.UpdateOrderStatusAsync(1, "ERROR", "timeout");

            // Saving UritId 1 again replaces its three tests with CRP alone and sets the status
            // back to NEW, even from ERROR.
            await repository.SaveOrderAsync(Order(1, "CRP"));

            var order = await repository.GetOrderByUritIdAsync(1);
            Assert.Equal(new[] { "CRP" }, order.ResearchRequest);
            Assert.Equal("NEW", order.Status);
            // An id that was never saved gives null, not an exception.
            Assert.Null(await repository.GetOrderByUritIdAsync(2));
        }

        [Fact]
        public async Task Statistics_count_each_status_and_new_orders_are_listed()
        {
            var repository = NewRepository();
            foreach (var id in new long[] { 1, 2, 3, 4 })
                await repository.SaveOrderAsync(Order(id, "ALB"));
            await repository.UpdateOrderStatusAsync(2, "SENT");
            await repository.UpdateOrderStatusAsync(3, "ACKED");
            await repository.UpdateOrderStatusAsync(4, "ERROR", "no ACK");

            var stats = await repository.GetStatisticsAsync();

            // Four orders are saved and three are moved off NEW, so New, Sent, Acked and Error
            // each count one. Order 1 is the only one GetNewOrdersAsync still lists.
            Assert.Equal(new[] { 4, 1, 1, 1, 1 }, new[] { stats.Total, stats.New, stats.Sent, stats.Acked, stats.Error });
            Assert.Equal(new long[] { 1 }, (await repository.GetNewOrdersAsync()).Select(o => o.UritId));
        }

        [Fact]
        public async Task Pages_run_newest_first()
        {
            var repository = NewRepository();
            foreach (var id in new long[] { 1, 2, 3, 4, 5 })
            {
                await repository.SaveOrderAsync(Order(id, "ALB"));
                // The 5 ms pause gives each order a distinct save time, and the newest-first order
                // relies on it.
                await Task.Delay(5);
            }

            // Newest first runs 5, 4, 3, 2, 1. With a page size of 2, page 2 is 3 and 2 and page 3
            // holds only 1, so pages are numbered from 1.
            Assert.Equal(new long[] { 3, 2 }, (await repository.GetAllOrdersAsync(2, 2)).Select(o => o.UritId));
            Assert.Equal(new long[] { 1 }, (await repository.GetAllOrdersAsync(3, 2)).Select(o => o.UritId));
            Assert.Equal(5, await repository.GetTotalOrdersCountAsync());
        }

        [Fact]
        public async Task The_hundred_and_first_order_removes_the_oldest()
        {
            var repository = NewRepository();
            // After 101 saves, 100 orders remain and order 1, the oldest, is gone.
            for (long id = 1; id <= 101; id++)
                await repository.SaveOrderAsync(Order(id, "ALB"));

            Assert.Equal(100, await repository.GetTotalOrdersCountAsync());
            Assert.Null(await repository.GetOrderByUritIdAsync(1));
        }
    }
}
