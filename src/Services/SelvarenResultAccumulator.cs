/*
 * Collects partial ASTM results for each specimen in a buffer repository and decides when a
 * specimen is ready to forward. AddFragmentAsync stores one row per instrument code under a
 * normalized specimen key. TryCompleteAfterFragmentAsync forwards at once when every test the
 * matching order requested is present. CollectIdleReadyAsync sweeps the buffer for specimens that
 * are complete or have had no new fragment for longer than the idle timeout. A caller then
 * forwards each candidate and calls MarkFlushedAsync, which marks the key as sent and deletes its
 * rows. Every entry point checks WasSentAsync first, so a specimen marked sent is neither buffered
 * nor built again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;
using Selvaren.Data;
using Selvaren.Models;
using Selvaren.Parsers;

namespace Selvaren.Services
{
    /// <summary>
    /// Одна строка для пересылки на сервер (одна буферная сдача).
    /// </summary>
    public class SelvarenFlushCandidate
    {
        /// <summary>
        /// The normalized key, which is the same value a caller passes back to MarkFlushedAsync
        /// after forwarding.
        /// </summary>
        public string SpecimenKey { get; set; }
        public AnalysisResult Result { get; set; }
        /// <summary>
        /// The raw fragments of every buffered row, joined with CRLF in the order the repository
        /// returned them.
        /// </summary>
        public string CombinedRaw { get; set; }
        public long? OrderTalrolioId { get; set; }
        public string OrderUuid { get; set; }
    }

    /// <summary>
    /// Накопитель: разрозненные фрагменты ASTM Braritec до полного набора тестов из заказа.
    /// </summary>
    public class SelvarenResultAccumulator
    {
        /// <summary>
        /// The buffer is required. The order repository may be null, and then no order is found, so
        /// a specimen can only be flushed by the idle path.
        /// </summary>
        private readonly SelvarenResultBufferRepository _buffer;
        private readonly IOrderRepository _orders;
        /// <summary>
        /// Not locked inside this class; it is only handed out through SyncRoot.
        /// </summary>
        private readonly object _sync = new object();

        public SelvarenResultAccumulator(SelvarenResultBufferRepository buffer, IOrderRepository orders)
        {
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            _orders = orders;
        }

        /// <summary>
        /// Trims the id, cuts everything from the first caret, and rewrites a positive integer
        /// without leading zeros. For example, " 00123^A " becomes "00123" and then "123"; "ABC^1"
        /// becomes "ABC"; "0" and "-5" stay as they are. A null or blank id gives "", which every
        /// caller treats as "ignore".
        /// </summary>
        public static string NormalizeSpecimenKey(string specimenId)
        {
            if (string.IsNullOrWhiteSpace(specimenId)) return "";
            var key = specimenId.Trim();
            var caret = key.IndexOf('^');
            if (caret >= 0) key = key.Substring(0, caret).Trim();
            if (long.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var talrolioId) && talrolioId > 0)
                return talrolioId.ToString(CultureInfo.InvariantCulture);
            return key;
        }

        /// <summary>
        /// Добавляет фрагмент после L (одна пара C|…|R).
        /// </summary>
        public async Task AddFragmentAsync(AnalysisResult parsed, string rawFragment)
        {
            if (parsed == null) return;
            var key = NormalizeSpecimenKey(parsed.SpecimenId);
            if (string.IsNullOrEmpty(key)) return;
            // Fragments that arrive after the specimen was marked sent are dropped instead of
            // starting a new buffer.
            if (await _buffer.WasSentAsync(key)) return;

            // All rows written from this one fragment share a single receive time, which the idle
            // sweep compares against its cutoff.
            var now = DateTime.Now;
            // Repeated codes within the same fragment are compared without case and written only
            // once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (parsed.ReceivedInstrumentCodes != null)
            {
                foreach (var code in parsed.ReceivedInstrumentCodes)
                {
                    if (string.IsNullOrWhiteSpace(code) || !seen.Add(code)) continue;
                    var unreportable = parsed.UnreportableCodes != null &&
                                       parsed.UnreportableCodes.Exists(c =>
                                           string.Equals(c, code, StringComparison.OrdinalIgnoreCase));
                    // First tries an exact lookup by adapter key, then a scan without case that
                    // accepts either the adapter key or the raw instrument code. An unreportable
                    // code keeps a null value.
                    var adapterKey = SelvarenAstmParser.MapToAdapterKey(code);
                    string value = null;
                    if (!unreportable && parsed.Results != null)
                    {
                        parsed.Results.TryGetValue(adapterKey, out value);
                        if (value == null)
                        {
                            foreach (var kvp in parsed.Results)
                            {
                                if (string.Equals(kvp.Key, adapterKey, StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(kvp.Key, code, StringComparison.OrdinalIgnoreCase))
                                {
                                    value = kvp.Value;
                                    break;
                                }
                            }
                        }
                    }

                    // Upsert per specimen and code, so a later fragment for the same test replaces
                    // the earlier row. A code with no value found is also stored as unreportable.
                    // Every row of this call carries the same whole rawFragment string.
                    await _buffer.UpsertFragmentAsync(new SelvarenResultBufferRow
                    {
                        SpecimenId = key,
                        TestCode = code,
                        AdapterKey = adapterKey,
                        Value = value,
                        IsUnreportable = unreportable || string.IsNullOrWhiteSpace(value),
                        RawFragment = rawFragment,
                        ReceivedAt = now
                    });
                }
            }
        }

        /// <summary>
        /// Если по заказу набралось всё — сразу в точку обмена; иначе — ждать L или таймер.
        /// </summary>
        public async Task<SelvarenFlushCandidate> TryCompleteAfterFragmentAsync(string specimenId, int idleTimeoutMinutes)
        {
            var key = NormalizeSpecimenKey(specimenId);
            if (string.IsNullOrEmpty(key)) return null;
            if (await _buffer.WasSentAsync(key)) return null;
            // Returns null when the order is incomplete or cannot be found; the specimen then
            // waits for the idle sweep.
            if (await IsOrderCompleteAsync(key))
                return await BuildCandidateAsync(key);
            return null;
        }

        /// <summary>
        /// Принудительный сброс: L или таймер простоя (есть хоть один результат в буфере).
        /// </summary>
        public async Task<List<SelvarenFlushCandidate>> CollectIdleReadyAsync(int idleTimeoutMinutes)
        {
            var ready = new List<SelvarenFlushCandidate>();
            // Zero or a negative timeout turns the sweep off and returns an empty list without
            // touching the buffer.
            if (idleTimeoutMinutes <= 0) return ready;

            await _buffer.CleanupOldSentAsync();
            var specimens = await _buffer.GetSpecimenLastReceivedAsync();
            // With a timeout of 5 and a current time of 10:00, the cutoff is 09:55. A specimen
            // whose last fragment came at 09:54 is ready, and one at 09:56 is not.
            var cutoff = DateTime.Now.AddMinutes(-idleTimeoutMinutes);

            foreach (var item in specimens)
            {
                if (await _buffer.WasSentAsync(item.Item1)) continue;
                // Item1 is the specimen key and Item2 its latest receive time. A complete order is
                // flushed here even before its idle time has passed.
                if (await IsOrderCompleteAsync(item.Item1) || item.Item2 <= cutoff)
                {
                    var candidate = await BuildCandidateAsync(item.Item1);
                    // A specimen with no reportable value yields null, is skipped, and stays
                    // buffered for later sweeps.
                    if (candidate != null) ready.Add(candidate);
                }
            }
            return ready;
        }

        /// <summary>
        /// Marks the key as sent before deleting its rows, so the WasSentAsync checks reject any
        /// later fragment for that key.
        /// </summary>
        public async Task MarkFlushedAsync(string specimenKey)
        {
            if (string.IsNullOrEmpty(specimenKey)) return;
            await _buffer.MarkSentAsync(specimenKey);
            await _buffer.DeleteFragmentsAsync(specimenKey);
        }

        public object SyncRoot => _sync;

        /// <summary>
        /// False when there is no order, when the order lists no tests, or when nothing is
        /// buffered. Blank codes in the order are skipped; every other code must be covered. For
        /// example, if WBC and RBC are ordered but only a WBC row exists, the result is false.
        /// </summary>
        private async Task<bool> IsOrderCompleteAsync(string specimenKey)
        {
            var order = await GetOrderAsync(specimenKey);
            if (order?.ResearchRequest == null || order.ResearchRequest.Count == 0) return false;
            var fragments = await _buffer.GetFragmentsAsync(specimenKey);
            if (fragments.Count == 0) return false;

            foreach (var ordered in order.ResearchRequest)
            {
                if (string.IsNullOrWhiteSpace(ordered)) continue;
                if (!IsOrderedCodeCovered(ordered.Trim(), fragments)) return false;
            }
            return true;
        }

        /// <summary>
        /// A row matches when its test code or adapter key equals the ordered code, or when its
        /// adapter key or mapped test code equals the ordered code's mapped key. Rows marked
        /// unreportable also count as covering.
        /// </summary>
        private static bool IsOrderedCodeCovered(string orderedCode, List<SelvarenResultBufferRow> fragments)
        {
            var orderedAdapter = SelvarenAstmParser.MapToAdapterKey(orderedCode);
            foreach (var f in fragments)
            {
                if (string.Equals(f.TestCode, orderedCode, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(f.AdapterKey, orderedCode, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(f.AdapterKey, orderedAdapter, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (string.Equals(SelvarenAstmParser.MapToAdapterKey(f.TestCode), orderedAdapter, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private async Task<RequestPost> GetOrderAsync(string specimenKey)
        {
            if (_orders == null) return null;
            // Only a positive integer key can name an order; any other key is looked up as
            // missing.
            if (!long.TryParse(specimenKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out var talrolioId) || talrolioId <= 0)
                return null;
            return await _orders.GetOrderByUritIdAsync(talrolioId);
        }

        /// <summary>
        /// Merges all buffered rows of one specimen into a single AnalysisResult and its raw text.
        /// It returns null when there are no rows, or when no row has a reportable value.
        /// </summary>
        private async Task<SelvarenFlushCandidate> BuildCandidateAsync(string specimenKey)
        {
            var fragments = await _buffer.GetFragmentsAsync(specimenKey);
            if (fragments == null || fragments.Count == 0) return null;

            var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var unreportable = new List<string>();
            var instrumentCodes = new List<string>();
            var raw = new System.Text.StringBuilder();
            DateTime analysisTime = DateTime.MinValue;

            foreach (var row in fragments)
            {
                // Keeps each instrument code once, compared without case, in the order it was
                // first seen.
                if (!instrumentCodes.Exists(c => string.Equals(c, row.TestCode, StringComparison.OrdinalIgnoreCase)))
                    instrumentCodes.Add(row.TestCode);

                if (row.IsUnreportable || string.IsNullOrWhiteSpace(row.Value))
                {
                    if (!unreportable.Exists(c => string.Equals(c, row.TestCode, StringComparison.OrdinalIgnoreCase)))
                        unreportable.Add(row.TestCode);
                }
                else
                {
                    // A row with no stored adapter key is mapped again from its test code. When
                    // two rows share an adapter key, the later row's value wins.
                    var adapterKey = string.IsNullOrWhiteSpace(row.AdapterKey)
                        ? SelvarenAstmParser.MapToAdapterKey(row.TestCode)
                        : row.AdapterKey;
                    results[adapterKey] = row.Value;
                }

                if (!string.IsNullOrEmpty(row.RawFragment))
                {
                    if (raw.Length > 0) raw.Append("\r\n");
                    raw.Append(row.RawFragment);
                }

                // The analysis time ends up as the latest receive time among the rows; the
                // MinValue check lets the first row set it.
                if (row.ReceivedAt > analysisTime || analysisTime == DateTime.MinValue)
                    analysisTime = row.ReceivedAt;
            }

            // Only unreportable rows means nothing to send, so no candidate is built.
            if (results.Count == 0) return null;

            var order = await GetOrderAsync(specimenKey);
            long? talrolioId = null;
            if (long.TryParse(specimenKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0)
                talrolioId = parsed;

            var analysis = new AnalysisResult
            {
                SpecimenId = specimenKey,
                Uuid = order?.Uuid,
                AnalysisDateTime = analysisTime,
                SampleType = "",
                Results = results,
                UnreportableCodes = unreportable,
                ReceivedInstrumentCodes = instrumentCodes
            };

            // The order's own UritId is preferred when positive. Otherwise the numeric
            // specimen key is used, and it is null for non-numeric keys.
            return new SelvarenFlushCandidate
            {
                SpecimenKey = specimenKey,
                CombinedRaw = raw.ToString(),
                OrderTalrolioId = order?.UritId > 0 ? order.UritId : talrolioId,
                OrderUuid = order?.Uuid,
                Result = analysis
            };
        }
    }
}
