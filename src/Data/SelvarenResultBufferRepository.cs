/*
 * Keeps result fragments per specimen and test in SQLite, and tracks which specimens were already
 * sent. Fragments are upserted as they arrive, read back per specimen, summarized as the latest
 * arrival time per specimen, and deleted by specimen; sent marks are recorded and purged after
 * seven days. Every method opens its own connection from the database manager and runs the
 * blocking ADO.NET call on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Threading.Tasks;

namespace Selvaren.Data
{
    /// <summary>
    /// Репозиторий буфера собираемых результатов (selvaren_result_buffer).
    /// Фрагменты результатов по пробе накапливаются до получения всех исследований.
    /// Фрагмент с is_unreportable не перезаписывает уже сохранённый отчётный фрагмент
    /// того же исследования.
    /// </summary>
    public class SelvarenResultBufferRepository
    {
        private readonly SelvarenDatabaseManager _databaseManager;

        public SelvarenResultBufferRepository(SelvarenDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _databaseManager.EnsureResultBufferTables();
        }

        public async Task UpsertFragmentAsync(SelvarenResultBufferRow row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));

            // ON CONFLICT needs a unique constraint on (specimen_id, test_code). The WHERE clause
            // lets the update through only when the stored row is unreportable or the new one is
            // reportable. With stored 0 and new 1, 0 = 1 OR 1 = 0 is false, so the reportable
            // value is kept; with stored 1, the row is replaced.
            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand(
                @"
                    INSERT INTO selvaren_result_buffer
                        (specimen_id, test_code, adapter_key, value, is_unreportable, raw_fragment, received_at)
                    VALUES
                        (@specimen_id, @test_code, @adapter_key, @value, @is_unreportable, @raw_fragment, @received_at)
                    ON CONFLICT(specimen_id, test_code) DO UPDATE SET
                        adapter_key = @adapter_key,
                        value = @value,
                        is_unreportable = @is_unreportable,
                        raw_fragment = @raw_fragment,
                        received_at = @received_at
                    WHERE selvaren_result_buffer.is_unreportable = 1 OR @is_unreportable = 0;",
                connection))
            {
                BindRow(command, row);
                // The await sits inside the using blocks, so the command and connection stay open
                // until the pooled ExecuteNonQuery finishes.
                await Task.Run(() => command.ExecuteNonQuery());
            }
        }

        public async Task<List<SelvarenResultBufferRow>> GetFragmentsAsync(string specimenId)
        {
            var rows = new List<SelvarenResultBufferRow>();

            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand(
                @"SELECT specimen_id, test_code, adapter_key, value, is_unreportable, raw_fragment, received_at
                  FROM selvaren_result_buffer WHERE specimen_id = @specimen_id ORDER BY received_at ASC;",
                connection))
            {
                command.Parameters.AddWithValue("@specimen_id", specimenId);
                // Rows come back oldest first, in received_at order as SQLite compares the stored
                // values.
                using (var reader = await Task.Run(() => command.ExecuteReader()))
                {
                    while (await reader.ReadAsync())
                        rows.Add(ReadRow(reader));
                }
            }

            return rows;
        }

        /// <summary>
        /// Список проб, у которых есть фрагменты в буфере, с временем последнего полученного
        /// фрагмента (MAX(received_at) по каждому specimen_id).
        /// </summary>
        public async Task<List<Tuple<string, DateTime>>> GetSpecimenLastReceivedAsync()
        {
            var list = new List<Tuple<string, DateTime>>();

            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand(
                @"SELECT specimen_id, MAX(received_at) FROM selvaren_result_buffer GROUP BY specimen_id;",
                connection))
            using (var reader = await Task.Run(() => command.ExecuteReader()))
            {
                while (await reader.ReadAsync())
                {
                    if (reader.IsDBNull(0) || reader.IsDBNull(1)) continue;
                    // MAX is taken by SQLite over the stored values, which may come back as text,
                    // so ParseDateTime converts whatever is returned; rows with NULLs are skipped
                    // above rather than failing GetString.
                    list.Add(Tuple.Create(reader.GetString(0), ParseDateTime(reader.GetValue(1))));
                }
            }

            return list;
        }

        public async Task DeleteFragmentsAsync(string specimenId)
        {
            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand(
                "DELETE FROM selvaren_result_buffer WHERE specimen_id = @specimen_id;",
                connection))
            {
                command.Parameters.AddWithValue("@specimen_id", specimenId);
                await Task.Run(() => command.ExecuteNonQuery());
            }
        }

        public async Task<bool> WasSentAsync(string specimenId)
        {
            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand(
                "SELECT 1 FROM selvaren_result_sent WHERE specimen_id = @specimen_id LIMIT 1;",
                connection))
            {
                command.Parameters.AddWithValue("@specimen_id", specimenId);
                var value = await Task.Run(() => command.ExecuteScalar());
                // ExecuteScalar returns null when no row matches, so either null or DBNull means
                // not sent.
                return value != null && value != DBNull.Value;
            }
        }

        public async Task MarkSentAsync(string specimenId)
        {
            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand(
                "INSERT OR REPLACE INTO selvaren_result_sent (specimen_id, sent_at) VALUES (@specimen_id, @sent_at);",
                connection))
            {
                command.Parameters.AddWithValue("@specimen_id", specimenId);
                // Uses local time, the same clock as the cutoff in CleanupOldSentAsync; INSERT OR
                // REPLACE replaces a row that conflicts on a unique key instead of failing.
                command.Parameters.AddWithValue("@sent_at", DateTime.Now);
                await Task.Run(() => command.ExecuteNonQuery());
            }
        }

        public async Task CleanupOldSentAsync()
        {
            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand(
                "DELETE FROM selvaren_result_sent WHERE sent_at < @cutoff;",
                connection))
            {
                // The cutoff is local now minus 7 days, so a sent mark lasts about a week, after
                // which WasSentAsync reports false again for that specimen.
                command.Parameters.AddWithValue("@cutoff", DateTime.Now.AddDays(-7));
                await Task.Run(() => command.ExecuteNonQuery());
            }
        }

        private static void BindRow(SQLiteCommand command, SelvarenResultBufferRow row)
        {
            command.Parameters.AddWithValue("@specimen_id", row.SpecimenId);
            command.Parameters.AddWithValue("@test_code", row.TestCode);
            command.Parameters.AddWithValue("@adapter_key", (object)row.AdapterKey ?? DBNull.Value);
            // An empty Value is stored as NULL, so it comes back from ReadRow as null.
            command.Parameters.AddWithValue("@value", string.IsNullOrEmpty(row.Value) ? (object)DBNull.Value : row.Value);
            // Stored as 0 or 1 because the upsert's WHERE clause compares against those integers.
            command.Parameters.AddWithValue("@is_unreportable", row.IsUnreportable ? 1 : 0);
            command.Parameters.AddWithValue("@raw_fragment", (object)row.RawFragment ?? DBNull.Value);
            command.Parameters.AddWithValue("@received_at", row.ReceivedAt);
        }

        private static SelvarenResultBufferRow ReadRow(SQLiteDataReader reader)
        {
            // The column indexes follow the SELECT list in GetFragmentsAsync, so the two must
            // change together. The flag is read with Convert.ToInt32 to accept whatever integer
            // type the provider returns, and NULL counts as reportable.
            return new SelvarenResultBufferRow
            {
                SpecimenId = reader.GetString(0),
                TestCode = reader.GetString(1),
                AdapterKey = reader.IsDBNull(2) ? null : reader.GetString(2),
                Value = reader.IsDBNull(3) ? null : reader.GetString(3),
                IsUnreportable = !reader.IsDBNull(4) && Convert.ToInt32(reader.GetValue(4)) != 0,
                RawFragment = reader.IsDBNull(5) ? null : reader.GetString(5),
                ReceivedAt = ParseDateTime(reader.GetValue(6))
            };
        }

        /// <summary>
        /// Значение DateTime возвращается как есть; строка разбирается сначала в инвариантной
        /// культуре (AssumeLocal), затем в текущей. Пустое или неразборчивое значение — текущее время.
        /// </summary>
        private static DateTime ParseDateTime(object value)
        {
            if (value is DateTime dt)
                return dt;
            // A NULL or unparsable timestamp becomes the current time, which makes such a fragment
            // look freshly received.
            if (value == null || value == DBNull.Value)
                return DateTime.Now;

            // The invariant culture is tried first, with AssumeLocal treating text without a zone
            // as local time; the current culture is the fallback.
            if (DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                return parsed;
            if (DateTime.TryParse(value.ToString(), out parsed))
                return parsed;
            return DateTime.Now;
        }
    }
}
