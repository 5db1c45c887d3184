using EasyAnalyzerGateway.Core.Models;

namespace Selvaren.Parsers
{
    /// <summary>
    /// Разбор ASTM-сообщения с результатами.
    /// </summary>
    public interface ISelvarenAstmParser
    {
        AnalysisResult Parse(string data);
    }
}
