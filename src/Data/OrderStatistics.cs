namespace Selvaren.Data
{
    /// <summary>
    /// Аналитические данные по статусам заказов
    /// </summary>
    public class OrderStatistics
    {
        /// <summary>
        /// Total is set independently and is not computed from the other counts.
        /// </summary>
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
