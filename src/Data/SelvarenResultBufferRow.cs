using System;
using System.Data.SQLite;

namespace Selvaren.Data
{
    /// <summary>
    /// One row of selvaren_result_buffer. IsUnreportable is stored as INTEGER 0 or 1.
    /// </summary>
    public class SelvarenResultBufferRow
    {
        public string SpecimenId { get; set; }
        public string TestCode { get; set; }
        public string AdapterKey { get; set; }
        public string Value { get; set; }
        public bool IsUnreportable { get; set; }
        public string RawFragment { get; set; }
        public DateTime ReceivedAt { get; set; }
    }
}
