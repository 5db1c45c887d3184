using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selvaren.Models;
using Selvaren.Data;

namespace Selvaren.Services
{
    /// <summary>
    /// Менеджер очереди заказов с отслеживанием статусов
    /// </summary>
    public class OrderQueueManager
    {
        private readonly IOrderRepository _orderRepository;
        private readonly Dictionary<long, OrderItem> _orders = new Dictionary<long, OrderItem>();
        private readonly object _lock = new object();

        public OrderQueueManager(IOrderRepository orderRepository = null)
        {
            _orderRepository = orderRepository;
            
            // Загружаем существующие заказы при инициализации
            if (_orderRepository != null)
            {
                // Loading runs without being awaited, so the constructor returns first. Calls made
                // right after construction may not see stored orders yet.
                _ = Task.Run(async () => await LoadOrdersFromDatabaseAsync());
            }
        }

        /// <summary>
        /// Загрузить заказы из БД при запуске
        /// </summary>
        private async Task LoadOrdersFromDatabaseAsync()
        {
            // Only orders the repository returns as new are loaded. An exception here leaves the
            // in-memory queue as it was.
            try
            {
                // Загружаем новые заказы из БД
                var orders = await _orderRepository.GetNewOrdersAsync();
                
                lock (_lock)
                {
                    foreach (var order in orders)
                    {
                        // Entries already added by AddOrderAsync while loading ran are kept, not
                        // overwritten.
                        if (!_orders.ContainsKey(order.UritId))
                        {
                            _orders[order.UritId] = new OrderItem
                            {
                                Order = order,
                                Status = order.Status ?? "NEW",
                                AddedAt = DateTime.Now
                            };
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Логирование уже выполняется в репозитории
            }
        }

        /// <summary>
        /// Добавить новый заказ (с сохранением в БД)
        /// </summary>
        public async Task AddOrderAsync(RequestPost order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Сохраняем в БД, если репозиторий доступен
            if (_orderRepository != null)
            {
                try
                {
                    // A storage failure is swallowed and the order is still queued in memory, so
                    // memory and storage can differ.
                    await _orderRepository.SaveOrderAsync(order);
                }
                catch (Exception)
                {
                    // Логирование выполняется в репозитории
                }
            }

            lock (_lock)
            {
                // A repeated UritId keeps the first entry and its current status.
                if (!_orders.ContainsKey(order.UritId))
                {
                    _orders[order.UritId] = new OrderItem
                    {
                        Order = order,
                        Status = "NEW",
                        AddedAt = DateTime.Now
                    };
                }
            }
        }

        /// <summary>
        /// Обновить статус заказа (с обновлением в БД)
        /// </summary>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            // Обновляем в БД, если репозиторий доступен
            if (_orderRepository != null)
            {
                try
                {
                    await _orderRepository.UpdateOrderStatusAsync(uritId, status, errorMessage);
                }
                catch (Exception)
                {
                    // Логирование выполняется в репозитории
                }
            }

            lock (_lock)
            {
                // An id not held in memory is updated only in storage.
                if (_orders.ContainsKey(uritId))
                {
                    _orders[uritId].Status = status;
                    _orders[uritId].UpdatedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Получить статистику по очереди
        /// </summary>
        public async Task<OrderQueueStatistics> GetStatisticsAsync()
        {
            // Если есть репозиторий, используем данные из БД
            if (_orderRepository != null)
            {
                try
                {
                    // Storage figures take precedence. Memory is used only when there is no
                    // repository or the call throws.
                    var dbStats = await _orderRepository.GetStatisticsAsync();
                    return new OrderQueueStatistics
                    {
                        Total = dbStats.Total,
                        New = dbStats.New,
                        Sent = dbStats.Sent,
                        Acked = dbStats.Acked,
                        Error = dbStats.Error
                    };
                }
                catch (Exception)
                {
                    // Если БД недоступна, вычисляем из памяти
                }
            }

            // Вычисляем статистику из памяти
            lock (_lock)
            {
                // Statuses other than these four count toward Total only.
                return new OrderQueueStatistics
                {
                    Total = _orders.Count,
                    New = _orders.Values.Count(o => o.Status == "NEW"),
                    Sent = _orders.Values.Count(o => o.Status == "SENT"),
                    Acked = _orders.Values.Count(o => o.Status == "ACKED"),
                    Error = _orders.Values.Count(o => o.Status == "ERROR")
                };
            }
        }

        /// <summary>
        /// Проверить, существует ли заказ с указанным uritId
        /// </summary>
        public bool ContainsOrder(long uritId)
        {
            lock (_lock)
            {
                return _orders.ContainsKey(uritId);
            }
        }

        /// <summary>
        /// Получить заказ по uritId (из памяти, иначе из БД)
        /// </summary>
        public async Task<RequestPost> GetOrderAsync(long uritId)
        {
            // Memory is checked first and storage is read only on a miss. A storage error yields
            // null.
            lock (_lock)
            {
                if (_orders.TryGetValue(uritId, out var item) && item != null)
                {
                    return item.Order;
                }
            }

            // Если есть репозиторий, пробуем загрузить из БД
            if (_orderRepository != null)
            {
                try
                {
                    return await _orderRepository.GetOrderByUritIdAsync(uritId);
                }
                catch (Exception)
                {
                    // Логирование выполняется в репозитории
                }
            }

            return null;
        }
    }
}
