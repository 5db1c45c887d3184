namespace Selvaren.Models
{
    /// <summary>
    /// Generic API response wrapper
    /// </summary>
    public class ServerResponse<T>
    {
        public T Data { get; set; }
        /// <summary>
        /// Plain settable holder; nothing links IsSuccess with StatusCode.
        /// </summary>
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
    }
}
