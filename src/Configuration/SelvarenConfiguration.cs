/*
 * Holds the adapter's settings with their defaults, and loads and saves them as a JSON file in the
 * application directory. SelvarenConfiguration carries values for server polling, notifications,
 * order pushing and the analyzer listen port, and SelvarenConfigurationManager reads and writes it
 * with one shared JavaScriptSerializer.
 */
using System;
using System.Web.Script.Serialization;
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using EasyAnalyzerGateway.Core.Adapters;

namespace Selvaren.Configuration
{
    /// <summary>
    /// Конфигурация адаптера Braritec 200.
    /// </summary>
    public class SelvarenConfiguration : AdapterConfiguration, IClientNotificationAppConfiguration
    {
        /// <summary>
        /// Базовый URL сервера (HTTP).
        /// </summary>
        public string ServerBaseUrl { get; set; } = "http://203.0.113.10:2233";

        /// <summary>
        /// Интервал опроса, сек.
        /// </summary>
        public int PollingIntervalSeconds { get; set; } = 30;

        // Настройки опроса уведомлений (IClientNotificationAppConfiguration).
        public bool NotificationsEnabled { get; set; } = true;
        public int NotificationsPollingIntervalSeconds { get; set; } = 60;

        /// <summary>
        /// Таймаут закрытия незакрытого заказа (минуты). Допустимо 8..30; иначе используется 10.
        /// </summary>
        public int ResultIdleTimeoutMinutes { get; set; } = 10;

        /// <summary>
        /// Отправка ASTM-заказов анализатору по TCP (ENQ → ACK → блок → ACK → EOT).
        /// </summary>
        public bool PushOrdersEnabled { get; set; } = false;

        /// <summary>
        /// TCP-порт, на котором адаптер (TCP-сервер) принимает входящее подключение анализатора.
        /// </summary>
        public int AnalyzerListenPort { get; set; } = 5068;

        /// <summary>
        /// Sets base-class settings such as DatabasePath, AdapterHost, AdapterPort and
        /// LogRetentionDays, and repeats the property defaults, so a freshly built instance has
        /// every value filled in.
        /// </summary>
        public SelvarenConfiguration()
        {
            DatabasePath = "data/selvaren.db";
            AdapterHost = "203.0.113.10";
            AdapterPort = 5067;
            ServerBaseUrl = "http://203.0.113.10:2233";
            PollingIntervalSeconds = 30;
            LogRetentionDays = 90;
            NotificationsEnabled = true;
            NotificationsPollingIntervalSeconds = 60;
            ResultIdleTimeoutMinutes = 10;
            AnalyzerListenPort = 5068;
            PushOrdersEnabled = false;
        }

        public int GetResultIdleTimeoutMinutes()
        {
            var value = ResultIdleTimeoutMinutes;
            // Out-of-range values fall back to 10 rather than being clamped: 5 gives 10, 31 gives
            // 10, and 20 stays 20.
            return (value < 8 || value > 30) ? 10 : value;
        }
    }

    /// <summary>
    /// Менеджер конфигурации для Braritec 200
    /// </summary>
    public static class SelvarenConfigurationManager
    {
        private const string ConfigFileName = "selvaren_config.json";

        public static string GetConfigFilePath()
        {
            // Resolved against the application base directory, not the working directory, so the
            // location does not depend on how the process was launched.
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
        }

        public static bool ConfigFileExists()
        {
            return System.IO.File.Exists(GetConfigFilePath());
        }

        public static SelvarenConfiguration LoadConfiguration()
        {
            var configPath = GetConfigFilePath();
            if (!System.IO.File.Exists(configPath))
                return null;

            try
            {
                var json = System.IO.File.ReadAllText(configPath, System.Text.Encoding.UTF8);
                // The serializer builds the object through the default constructor, so properties
                // missing from the JSON keep the values the constructor set.
                return Serializer.Deserialize<SelvarenConfiguration>(json);
            }
            catch
            {
                // A missing file and an unreadable or malformed one both return null, so callers
                // cannot tell them apart and must supply defaults themselves.
                return null;
            }
        }

        public static void SaveConfiguration(SelvarenConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            var json = Serializer.Serialize(config);
            // Overwrites the whole file; write errors reach the caller.
            System.IO.File.WriteAllText(GetConfigFilePath(), json, System.Text.Encoding.UTF8);
        }

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
    }
}
