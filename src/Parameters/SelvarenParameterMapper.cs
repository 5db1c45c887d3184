using System;
using System.Collections.Generic;

namespace Selvaren.Parameters
{
    /// <summary>
    /// Parameter number to code mapping for Selvaren (Sapphire).
    ///
    /// Selvaren uses NUMBER codes (e.g., "30" = ALB, "81" = CHE, "43" = HbA1c)
    /// while EasyAnalyzerGateway uses CODE strings (e.g., "ALB", "CHE", "HbA1c").
    ///
    /// ToNumber: returns the trimmed code unchanged
    /// ToCode:   Braritec number → EGW code (for inbound parsing)
    /// </summary>
    public static class SelvarenParameterMapper
    {
        /// <summary>
        /// Keys are numbers, so the case-insensitive comparer only matters for codes that pass
        /// through unmapped.
        /// </summary>
        private static readonly Dictionary<string, string> NumberToCode =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "30",  "ALB" },
                { "81",  "CHE" },
                { "52",  "MAL" },
                { "16",  "K" },
                { "56",  "IgM" },
                { "53",  "ASLO" },
                { "9",   "CK_MB" },
                { "54",  "IgA" },
                { "51",  "CRP" },
                { "14",  "CaArs" },
                { "8",   "CKNAC" },
                { "17",  "Na" },
                { "57",  "RF" },
                { "13",  "Ca" },
                { "23",  "HDL" },
                { "24",  "LDL" },
                { "43",  "HbA1c" },
                { "55",  "IgG" }
            };

        /// <summary>
        /// Returns the EGW parameter code trimmed; no conversion is applied.
        /// </summary>
        public static string ToNumber(string code)
        {
            // Null or whitespace is returned untouched, not trimmed.
            if (string.IsNullOrWhiteSpace(code)) return code;
            return code.Trim();
        }

        /// <summary>
        /// Convert a Braritec number back to its EGW parameter code (for inbound results).
        /// Unknown numbers are returned unchanged.
        /// </summary>
        public static string ToCode(string number)
        {
            if (string.IsNullOrWhiteSpace(number)) return number;
            var trimmed = number.Trim();
            // Lookup uses the trimmed text, so " 30 " maps to "ALB". An unmapped " 99 " returns
            // "99".
            return NumberToCode.TryGetValue(trimmed, out var code) ? code : trimmed;
        }
    }
}
