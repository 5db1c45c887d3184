using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EasyAnalyzerGateway.Core.Models;
using Selvaren.Parameters;

namespace Selvaren.Parsers
{
    /// <summary>
    /// Selvaren (Sapphire) ASTM parser.
    ///
    /// Message Format:
    /// H → P → O (with sample ID) → R (with parameter codes as numbers) → ... → L
    ///
    /// The Sapphire parameter number (e.g., "30") is converted to the parameter
    /// code (e.g., "ALB") by SelvarenParameterMapper.
    /// </summary>
    public class SelvarenAstmParser : ISelvarenAstmParser
    {
        private const string FieldDelimiter = "|";
        private const string ComponentDelimiter = "^";

        /// <summary>
        /// Parse an ASTM result message
        /// </summary>
        public AnalysisResult Parse(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return null;

            // Splits only on LF or CRLF. A bare CR does not split, so CR-only input stays one
            // line.
            var lines = Regex.Split(data, @"\r?\n");

            string specimenId = "";
            string sampleType = "";

            // Extract analysis timestamp from the H record. H format:
            //   H|\^&|...|<timestamp>
            // Timestamp is the last field, YYYYMMDDHHMM[SS]. Falls back to DateTime.Now if absent.
            var analyzedAt = DateTime.Now;
            // Only the first H record is used. The loop stops after it even when its timestamp is
            // rejected, so later H records never supply a time.
            foreach (var l in lines)
            {
                if (string.IsNullOrWhiteSpace(l)) continue;
                var hFields = l.Split('|');
                if (hFields.Length == 0) continue;
                if (ExtractRecordType(hFields[0]) != "H" || hFields.Length <= 1) continue;

                // The timestamp is taken as the last '|' field, whatever the field count. A
                // trailing empty field leaves the time at DateTime.Now.
                var ts = hFields[hFields.Length - 1].Trim();
                // This accepts 12 to 14 digits. With 12 or 13 digits the seconds are 0, and a 13th
                // digit is ignored.
                if (ts.Length >= 12 && ts.Length <= 14 && ts.All(char.IsDigit) &&
                    TryParseAstmTimestamp(ts, out var parsed))
                {
                    analyzedAt = parsed;
                }
                break;
            }

            // First scan for O record to get sample ID and type
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] fields = line.Split('|');
                if (fields.Length == 0) continue;

                var recordType = ExtractRecordType(fields[0]);
                if (recordType != "O") continue;

                // Only the first O record counts. Its sample type decides the fate of the whole
                // message.
                specimenId = ExtractSampleId(fields);
                sampleType = ExtractSampleType(fields);

                // A QC or calibration order drops every R record in the message, not just those
                // after it.
                if (!ShouldProcessSampleType(sampleType))
                    return null;

                break;
            }

            // ExtractSampleId can return null. This keeps SpecimenId non-null for callers.
            if (string.IsNullOrEmpty(specimenId))
                specimenId = "";

            // Separate reportable rows from unreportable rows (error sentinel).
            // Every instrument code received is recorded as well.
            var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var unreportable = new List<string>();
            var receivedCodes = new List<string>();

            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] fields = line.Split('|');
                // R records need at least five fields here, which is stricter than the four that
                // TryExtractResult checks.
                if (fields.Length <= 4) continue;

                var recordType = ExtractRecordType(fields[0]);
                if (recordType != "R") continue;

                if (!TryExtractResult(fields, out var instrumentCode, out var value, out var isUnreportable))
                    continue;

                // Keeps first-seen order without duplicates, for both reportable and unreportable
                // rows.
                if (!receivedCodes.Contains(instrumentCode)) receivedCodes.Add(instrumentCode);

                if (isUnreportable)
                {
                    // A code can end up in both unreportable and results when repeated rows
                    // disagree.
                    if (!unreportable.Contains(instrumentCode)) unreportable.Add(instrumentCode);
                }
                else
                {
                    // Instrument code has already been mapped to the parameter code.
                    var adapterKey = MapToAdapterKey(instrumentCode);
                    // A repeated code overwrites the earlier value, so the last row wins. Keys
                    // compare case-insensitively.
                    results[adapterKey] = value;
                }
            }

            // A message whose R rows give no usable code returns null, even with a valid O record.
            if (results.Count == 0 && unreportable.Count == 0)
                return null;

            return new AnalysisResult
            {
                SpecimenId = specimenId,
                AnalysisDateTime = analyzedAt,
                SampleType = sampleType,
                Results = results,
                UnreportableCodes = unreportable,
                ReceivedInstrumentCodes = receivedCodes
            };
        }

        // ============================================================
        // Format Adapter Methods
        // ============================================================

        /// <summary>
        /// Instrument codes are already converted by SelvarenParameterMapper.ToCode.
        /// No further mapping is required.
        /// </summary>
        public static string MapToAdapterKey(string instrumentCode) => instrumentCode;

        /// <summary>
        /// Extract sample ID from a Q (query) ASTM message.
        /// Returns true and the trimmed sampleId if the message is a valid Q record
        /// with a non-empty sample ID component in field 2.
        /// </summary>
        public static bool TryExtractQuerySampleId(string data, out string sampleId)
        {
            sampleId = null;
            if (string.IsNullOrWhiteSpace(data)) return false;

            var lines = Regex.Split(data, @"\r?\n");
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var fields = line.Split('|');
                if (fields.Length < 3) continue;

                var recordType = ExtractRecordType(fields[0]);
                if (recordType != "Q") continue;

                // ASTM Q syntax: Q|<seq>|<starting-range-id>^<end-range-id>|...
                // The last non-empty ^-component of field[2] is taken as the sample ID.
                var sidField = fields[2];
                // Only the first Q record is examined. A blank field 2 fails at once rather than
                // trying later Q records.
                if (string.IsNullOrWhiteSpace(sidField)) return false;
                var components = sidField.Split('^');
                string resolved = null;
                foreach (var comp in components)
                {
                    var t = comp.Trim();
                    // The last non-empty component wins. "^S1^" gives "S1", and "A^B" gives "B".
                    if (!string.IsNullOrEmpty(t)) resolved = t;
                }
                sampleId = resolved;
                return sampleId != null;
            }
            return false;
        }

        /// <summary>
        /// Extract record type from first field (handles STX and frame number prefixes).
        /// Strips leading control chars and digits, returns the resulting letter.
        /// </summary>
        private static string ExtractRecordType(string firstField)
        {
            // Null or empty input is returned as is and matches no record type.
            if (string.IsNullOrEmpty(firstField)) return firstField;

            // Remove control characters (STX ASCII 2, ETX 3, EOT 4) and leading digits
            var cleaned = Regex.Replace(firstField, @"^[\d\x00-\x1F]+", "");

            // If we have just a letter now, that's the record type
            if (cleaned.Length == 1 && Regex.IsMatch(cleaned, @"[A-Z]"))
                return cleaned;

            return firstField;
        }

        /// <summary>
        /// Extract sample ID from O record fields.
        /// Try R2: index 2, then R3: index 3
        /// </summary>
        private static string ExtractSampleId(string[] orderFields)
        {
            // Index 2 = R2 (ASTM Order.2 SpecimenId).
            if (orderFields.Length > 2 && !string.IsNullOrWhiteSpace(orderFields[2]))
                return orderFields[2].Trim();

            // Index 3 = R3 (ASTM Order.3) — fallback.
            if (orderFields.Length > 3 && !string.IsNullOrWhiteSpace(orderFields[3]))
                return orderFields[3].Trim();

            return null;
        }

        /// <summary>
        /// Extract sample type from O record fields.
        /// Field index 15 contains sample type (P, S, WB, UR, etc.)
        /// </summary>
        private static string ExtractSampleType(string[] orderFields)
        {
            // The value is returned as received, without trimming.
            if (orderFields.Length > 15 && !string.IsNullOrEmpty(orderFields[15]))
                return orderFields[15];

            return "";
        }

        /// <summary>
        /// Check if sample type should be processed (filter out QC, calibration)
        /// </summary>
        private static bool ShouldProcessSampleType(string sampleType)
        {
            // A missing type means the sample is processed.
            if (string.IsNullOrEmpty(sampleType))
                return true;

            // Prefix match, ignoring case: "qc1" and "Calibrator" are both excluded.
            if (sampleType.StartsWith("QC", StringComparison.OrdinalIgnoreCase) ||
                sampleType.StartsWith("Cal", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Extract result from an R record. The parameter code lives in the
        /// Universal Test ID field (field 2), the value in field 3.
        /// Returns false ONLY for malformed records (no field[2] or no instrument
        /// code in field[2]). Valid R records return true with either a populated
        /// `value` (reportable) or `isUnreportable = true` (error sentinel,
        /// which the caller routes to the unreportable list).
        /// </summary>
        private static bool TryExtractResult(string[] resultFields, out string instrumentCode, out string value, out bool isUnreportable)
        {
            instrumentCode = "";
            value = "";
            isUnreportable = false;

            if (resultFields.Length <= 3)
                return false;

            string paramCode = ExtractParamCode(resultFields[2]);
            if (string.IsNullOrEmpty(paramCode))
                return false;

            // Unknown numbers pass through trimmed, so "99" stays "99".
            instrumentCode = SelvarenParameterMapper.ToCode(paramCode);

            string valueStr = resultFields[3];
            // Empty value and error sentinels ("---", "-E-") are reported as unreportable.
            if (string.IsNullOrWhiteSpace(valueStr) || valueStr == "---" || valueStr == "-E-")
            {
                isUnreportable = true;
                // value stays "" — the instrument code is still surfaced via
                // `instrumentCode` for the unreportable list.
                return true;
            }

            value = valueStr.Trim();
            return true;
        }

        /// <summary>
        /// Extract the parameter code from an R2 (Universal Test ID) field.
        /// The canonical position is component[3], with a fallback to the first
        /// non-empty component.
        /// </summary>
        private static string ExtractParamCode(string testIdField)
        {
            if (string.IsNullOrEmpty(testIdField)) return "";
            var components = testIdField.Split('^');
            // "^^^30" gives "30" from component 3. "30" alone falls back to the first non-empty
            // component.
            if (components.Length > 3 && !string.IsNullOrEmpty(components[3]))
                return components[3];
            foreach (var comp in components)
                if (!string.IsNullOrEmpty(comp)) return comp;
            return "";
        }

        /// <summary>
        /// Try to parse ASTM time format: YYYYMMDDHHMMSS
        /// </summary>
        private static bool TryParseAstmTimestamp(string s, out DateTime result)
        {
            // The out value is DateTime.Now whenever false is returned. Callers must check the
            // return value.
            result = DateTime.Now;

            if (string.IsNullOrEmpty(s) || s.Length < 12)
                return false;

            if (int.TryParse(s.Substring(0, 4), out int year) &&
                int.TryParse(s.Substring(4, 2), out int month) &&
                int.TryParse(s.Substring(6, 2), out int day) &&
                int.TryParse(s.Substring(8, 2), out int hour) &&
                int.TryParse(s.Substring(10, 2), out int minute))
            {
                int second = 0;
                if (s.Length >= 14)
                    int.TryParse(s.Substring(12, 2), out second);

                try
                {
                    // Out-of-range parts such as month 13 throw. The catch turns that into false.
                    // The result has unspecified Kind.
                    result = new DateTime(year, month, day, hour, minute, second);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }
    }
}
