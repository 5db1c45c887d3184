// Stand-in replacement of the outside EasyAnalyzerGateway library: base adapter settings.

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>
    /// Common adapter settings. TimeoutMs of 0 or less lets callers pick their own default.
    /// </summary>
    public class AdapterConfiguration
    {
        public string DatabasePath { get; set; }
        public string AdapterHost { get; set; }
        public int AdapterPort { get; set; }
        public int LogRetentionDays { get; set; }
        public string EquipmentId { get; set; }
        public int TimeoutMs { get; set; }
    }
}
