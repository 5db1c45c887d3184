// Stand-in replacement of the outside EasyAnalyzerGateway library: configuration validation.
using System.Collections.Generic;

namespace EasyAnalyzerGateway.Core.Configuration
{
    public interface IConfigurationValidator
    {
        ValidationResult Validate();
    }

    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }
}
