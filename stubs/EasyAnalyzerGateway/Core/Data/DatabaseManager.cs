// Stand-in replacement of the outside EasyAnalyzerGateway library: the SQLite database file.
using System;
using System.Data.SQLite;
using System.IO;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Opens connections to one SQLite file. A relative path resolves against the exe's folder.
    /// </summary>
    public class DatabaseManager
    {
        private readonly string _fullPath;

        public DatabaseManager(string dbPath)
        {
            _fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath ?? throw new ArgumentNullException(nameof(dbPath)));
        }

        /// <summary>Returns an open connection; the caller disposes it.</summary>
        public SQLiteConnection GetConnection()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_fullPath));
            var connection = new SQLiteConnection($"Data Source={_fullPath};BusyTimeout=30000");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Creates the database file in WAL mode, so readers and the writer do not wait for each
        /// other; adapters add their own tables.
        /// </summary>
        public void InitializeDatabase()
        {
            using (var connection = GetConnection())
            using (var cmd = new SQLiteCommand("PRAGMA journal_mode=WAL;", connection))
                cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Store of analysis results, handed to the settings dialog.</summary>
    public interface IAnalysisResultRepository
    {
    }
}
