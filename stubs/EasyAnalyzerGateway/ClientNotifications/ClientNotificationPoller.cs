// Stand-in replacement of the outside EasyAnalyzerGateway library: the server notification poller.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using EasyAnalyzerGateway.ClientNotifications.Data;

namespace EasyAnalyzerGateway.ClientNotifications
{
    /// <summary>
    /// When notifications are enabled, GETs {ServerBaseUrl}/api/notifications?equipmentId=... every
    /// NotificationsPollingIntervalSeconds, stores each notification id once in
    /// &lt;prefix&gt;_client_notifications and raises NotificationReceived for each new one.
    /// </summary>
    public class ClientNotificationPoller : IDisposable
    {
        private readonly IClientNotificationAppConfiguration _config;
        private readonly IClientNotificationsDatabase _database;
        private readonly string _table;
        private readonly HttpClient _http = new HttpClient();
        private Timer _timer;

        public event EventHandler<string> NotificationReceived;
        public event EventHandler<string> ErrorOccurred;

        public ClientNotificationPoller(IClientNotificationAppConfiguration config, IClientNotificationsDatabase database, string tablePrefix)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _database = database ?? throw new ArgumentNullException(nameof(database));
            _table = ClientNotificationSchema.TableName(tablePrefix);
        }

        public void Start()
        {
            if (!_config.NotificationsEnabled || _timer != null) return;
            var seconds = _config.NotificationsPollingIntervalSeconds > 0 ? _config.NotificationsPollingIntervalSeconds : 60;
            _timer = new Timer(async _ => await PollAsync(), null, 0, seconds * 1000);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>One poll; returns the number of new notifications.</summary>
        public async Task<int> PollAsync()
        {
            if (!_config.NotificationsEnabled) return 0;
            try
            {
                var url = $"{_config.ServerBaseUrl?.TrimEnd('/')}/api/notifications?equipmentId={Uri.EscapeDataString(_config.EquipmentId ?? "")}";
                var items = Serializer.Deserialize<List<Dictionary<string, object>>>(await _http.GetStringAsync(url));
                int added = 0;
                using (var connection = _database.GetConnection())
                {
                    foreach (var item in items ?? new List<Dictionary<string, object>>())
                    {
                        item.TryGetValue("Message", out var message);
                        using (var cmd = new SQLiteCommand(
                            $"INSERT OR IGNORE INTO {_table} (id, message, received_at) VALUES (@id, @message, @received_at);", connection))
                        {
                            cmd.Parameters.AddWithValue("@id", Convert.ToString(item["Id"]));
                            cmd.Parameters.AddWithValue("@message", Convert.ToString(message));
                            cmd.Parameters.AddWithValue("@received_at", DateTime.Now);
                            if (cmd.ExecuteNonQuery() == 0) continue;
                        }
                        added++;
                        NotificationReceived?.Invoke(this, Convert.ToString(message));
                    }
                }
                return added;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex.Message);
                return 0;
            }
        }

        public void Dispose()
        {
            Stop();
            _http.Dispose();
        }

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
    }
}
