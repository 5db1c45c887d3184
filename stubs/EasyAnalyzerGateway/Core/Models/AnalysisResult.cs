// Stand-in replacement of the outside EasyAnalyzerGateway library: one parsed analysis.
using System;
using System.Collections.Generic;

namespace EasyAnalyzerGateway.Core.Models
{
    public class AnalysisResult
    {
        public string SpecimenId { get; set; }
        public string Uuid { get; set; }
        public DateTime AnalysisDateTime { get; set; }
        public string SampleType { get; set; }
        /// <summary>Adapter key to value.</summary>
        public Dictionary<string, string> Results { get; set; }
        public List<string> UnreportableCodes { get; set; }
        public List<string> ReceivedInstrumentCodes { get; set; }
    }
}
