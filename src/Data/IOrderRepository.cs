/*
 * Contract for asynchronous order storage keyed by a long UritId; MainForm pages through it with
 * GetAllOrdersAsync, and status updates carry an optional error text.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Selvaren.Models;

namespace Selvaren.Data
{
    /// <summary>
    /// Хранилище заказов.
    /// </summary>
    public interface IOrderRepository
    {
        Task SaveOrderAsync(RequestPost order);
        Task<RequestPost> GetOrderByUritIdAsync(long uritId);
        Task<List<RequestPost>> GetNewOrdersAsync();
        Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null);
        Task<OrderStatistics> GetStatisticsAsync();
        Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize);
        Task<int> GetTotalOrdersCountAsync();
    }
}
