// Stand-in replacement of the outside EasyAnalyzerGateway library: notification storage.
using System.Data.SQLite;

namespace EasyAnalyzerGateway.ClientNotifications.Data
{
    public interface IClientNotificationsDatabase
    {
        SQLiteConnection GetConnection();
    }

    public static class ClientNotificationSchema
    {
        public static string TableName(string prefix) => prefix + "_client_notifications";

        public static void EnsureTables(SQLiteConnection connection, string prefix)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = $@"CREATE TABLE IF NOT EXISTS {TableName(prefix)} (
                    id TEXT PRIMARY KEY,
                    message TEXT,
                    received_at DATETIME NOT NULL);";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
