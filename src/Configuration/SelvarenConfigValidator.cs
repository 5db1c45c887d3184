/*
 * Checks a SelvarenConfiguration and collects every problem into one ValidationResult instead of
 * stopping at the first; IsValid is true only when that list is empty.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EasyAnalyzerGateway.Core.Configuration;

namespace Selvaren.Configuration
{
    /// <summary>
    /// Валидатор конфигурации Braritec 200.
    /// </summary>
    public class SelvarenConfigValidator : IConfigurationValidator
    {
        private readonly SelvarenConfiguration _config;

        public SelvarenConfigValidator(SelvarenConfiguration config)
        {
            _config = config;
        }

        public ValidationResult Validate()
        {
            var errors = new List<string>();

            // TCP-порт слушания анализатора: 1..65535
            if (_config.AnalyzerListenPort <= 0 || _config.AnalyzerListenPort > 65535)
                errors.Add("TCP-порт анализатора должен быть от 1 до 65535");

            // Код оборудования: обязателен, 5..128 символов, A-Za-z0-9_-
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
            {
                errors.Add("Код оборудования не указан");
            }
            else if (_config.EquipmentId.Length < 5 ||
                     _config.EquipmentId.Length > 128)
            {
                // The equipment ID checks are chained, so a bad ID yields one message. Length is
                // tested before the pattern, so a 3-character ID reports length, not characters,
                // even though the pattern also enforces 5..128.
                errors.Add("Код оборудования должен быть от 5 до 128 символов");
            }
            else if (!EquipmentIdRegex.IsMatch(_config.EquipmentId))
            {
                errors.Add("Код оборудования содержит недопустимые символы (разрешены только A-Z, a-z, 0-9, -, _)");
            }

            // URL сервера: абсолютный, схема http(s), непустой host
            if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl) || !Uri.TryCreate(_config.ServerBaseUrl, UriKind.Absolute, out var serverUri)
                || !serverUri.Scheme.StartsWith("http") || string.IsNullOrWhiteSpace(serverUri.Host))
                errors.Add("URL сервера не указан или некорректен (host адаптера берётся из него)");

            // The URL check above accepts any absolute URI whose scheme starts with http, such as
            // https, and rejects a blank host.
            if (_config.AdapterPort <= 0 || _config.AdapterPort > 65535)
                errors.Add("Порт адаптера должен быть от 1 до 65535");

            return new ValidationResult
            {
                IsValid = errors.Count == 0,
                Errors = errors
            };
        }

        /// <summary>
        /// Anchored at both ends, so the whole ID must match; the hyphen is last in the class, so
        /// it is taken literally.
        /// </summary>
        private static readonly Regex EquipmentIdRegex = new Regex(
            "^[A-Za-z0-9_-]{5,128}$",
            RegexOptions.Compiled);
    }
}
