/*
 * Sets up the driver's SQLite schema on top of the base DatabaseManager and keeps the database
 * file path for error reports. InitializeDatabase runs the base setup, then creates the order
 * tables and the result buffer tables. Each of the two Ensure methods can also be called on its
 * own, as the order repository constructor does. Every CREATE statement here uses IF NOT EXISTS,
 * so repeated calls leave existing tables and data in place. Base connections are also exposed to
 * client notification code through an explicit interface method.
 */
using System;
using System.Data.SQLite;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.Core.Data;

namespace Selvaren.Data
{
    /// <summary>
    /// Менеджер базы данных драйвера.
    /// </summary>
    public class SelvarenDatabaseManager : DatabaseManager, IClientNotificationsDatabase
    {
        private readonly string _dbPath;

        /// <summary>
        /// Путь к файлу SQLite. Нужен в репозиториях и DatabaseException.
        /// </summary>
        public string DatabasePath => _dbPath;

        public SelvarenDatabaseManager(string dbPath) : base(dbPath)
        {
            _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
        }

        public void InitializeDatabase()
        {
            base.InitializeDatabase();
            EnsureOrdersTables();
            EnsureResultBufferTables();
        }

        /// <summary>
        /// Gets a connection of its own, runs the order schema and disposes the connection
        /// afterwards.
        /// </summary>
        public void EnsureOrdersTables()
        {
            using (var connection = base.GetConnection())
            {
                CreateOrdersTables(connection);
            }
        }

        /// <summary>
        /// Only uuid, status and added_at are required in selvaren_orders; urit_id is the integer
        /// primary key that the repository supplies.
        /// </summary>
        private void CreateOrdersTables(SQLiteConnection connection)
        {
            // Таблица заказов
            ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS selvaren_orders (
                    urit_id INTEGER PRIMARY KEY,
                    uuid TEXT NOT NULL,
                    version TEXT,
                    request_date TEXT,
                    name_of_animal TEXT,
                    name_of_owner TEXT,
                    birth_date TEXT,
                    gender TEXT,
                    age TEXT,
                    weight TEXT,
                    status TEXT NOT NULL,
                    hl7_message TEXT,
                    added_at DATETIME NOT NULL,
                    updated_at DATETIME,
                    sent_at DATETIME,
                    acked_at DATETIME,
                    error_message TEXT
                );");

            // These indexes cover the repository's lookups: status filtering, ordering by
            // added_at, and uuid.
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_selvaren_orders_uuid ON selvaren_orders(uuid);");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_selvaren_orders_status ON selvaren_orders(status);");
            ExecuteNonQuery(connection, "CREATE INDEX IF NOT EXISTS idx_selvaren_orders_added_at ON selvaren_orders(added_at DESC);");

            // Таблица тестов для заказов
            ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS selvaren_order_tests (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    urit_id INTEGER NOT NULL,
                    test_code TEXT NOT NULL,
                    sequence_number INTEGER,
                    FOREIGN KEY (urit_id) REFERENCES selvaren_orders(urit_id) ON DELETE CASCADE
                );");

            // Client notification tables are created in the same pass, with "selvaren" passed to
            // the shared schema helper.
            ClientNotificationSchema.EnsureTables(connection, "selvaren");
        }

        public void EnsureResultBufferTables()
        {
            using (var connection = base.GetConnection())
            {
                CreateResultBufferTables(connection);
            }
        }

        private void CreateResultBufferTables(SQLiteConnection connection)
        {
            // The composite primary key allows one buffered value per specimen and test code.
            // is_unreportable is an INTEGER flag that defaults to 0.
            ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS selvaren_result_buffer (
                    specimen_id TEXT NOT NULL,
                    test_code TEXT NOT NULL,
                    adapter_key TEXT,
                    value TEXT,
                    is_unreportable INTEGER NOT NULL DEFAULT 0,
                    raw_fragment TEXT,
                    received_at DATETIME NOT NULL,
                    PRIMARY KEY (specimen_id, test_code)
                );");
            ExecuteNonQuery(connection, @"
                CREATE INDEX IF NOT EXISTS idx_selvaren_result_buffer_received
                ON selvaren_result_buffer(received_at);");
            // Holds at most one row per specimen_id, since that column is the primary key,
            // together with its sent time.
            ExecuteNonQuery(connection, @"
                CREATE TABLE IF NOT EXISTS selvaren_result_sent (
                    specimen_id TEXT PRIMARY KEY,
                    sent_at DATETIME NOT NULL
                );");
        }

        /// <summary>
        /// Runs one schema statement on a connection that the caller owns and disposes.
        /// </summary>
        private static void ExecuteNonQuery(SQLiteConnection connection, string sql)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reachable only through IClientNotificationsDatabase; it returns connections from the
        /// same base GetConnection the rest of the class uses.
        /// </summary>
        SQLiteConnection IClientNotificationsDatabase.GetConnection() => base.GetConnection();
    }
}
