/*
 * Stores analyzer orders in SQLite through connections from SelvarenDatabaseManager, which also
 * creates the order tables when the repository is constructed. Each order is one selvaren_orders
 * row keyed by urit_id, plus its ordered test codes in selvaren_order_tests. Saving rewrites both
 * inside one transaction. Reads load a single order by id, and the list queries fetch only ids,
 * then call that single-order read for each one. Saves always set status NEW; the status update
 * writes any string, and the statistics count NEW, SENT, ACKED and ERROR. Failures surface as
 * DatabaseException with the SQL, its parameters and the database path.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Text;
using System.Threading.Tasks;
using Selvaren.Core.Data;
using Selvaren.Models;

namespace Selvaren.Data
{
    /// <summary>
    /// Репозиторий заказов.
    /// </summary>
    public class OrderRepository : IOrderRepository
    {
        /// <summary>
        /// Supplies the connection for every method and the DatabasePath that each error report
        /// includes.
        /// </summary>
        private readonly SelvarenDatabaseManager _databaseManager;

        public OrderRepository(SelvarenDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            // Schema creation runs here so every later query can rely on selvaren_orders and
            // selvaren_order_tests existing. Constructing the repository therefore already runs
            // statements against the database.
            _databaseManager.EnsureOrdersTables();
        }

        private static string FormatSqlParameters(SQLiteCommand command)
        {
            if (command.Parameters == null || command.Parameters.Count == 0)
                return "none";

            var sb = new StringBuilder();
            foreach (SQLiteParameter param in command.Parameters)
            {
                if (sb.Length > 0) sb.Append(", ");

                object value = param.Value;
                if (value == null || value == DBNull.Value)
                    sb.Append($"{param.ParameterName}=NULL");
                else if (value is string strVal && strVal.Length > 100)
                    sb.Append($"{param.ParameterName}='{strVal.Substring(0, 100)}...' (truncated)");
                else
                    sb.Append($"{param.ParameterName}={value}");
            }
            return sb.Length > 0 ? sb.ToString() : "none";
        }

        /// <summary>
        /// Inserts or replaces one order and its test list as a single unit. The steps run in this
        /// order: possible removal of the oldest order, upsert of the order row, deletion of the
        /// order's previous test rows, then insertion of the current tests numbered from 1. A
        /// failure at any step rolls back everything done before it.
        /// </summary>
        public async Task SaveOrderAsync(RequestPost order)
        {
            // A null order is rejected before any connection is requested.
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Holds the formatted parameters of the order upsert once they are built, so a failure
            // in a later step still reports them. It stays empty if the failure comes before the
            // upsert.
            string sqlParams = "";
            using (var connection = _databaseManager.GetConnection())
            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    // Runs inside the same transaction, so a rollback also restores the order
                    // removed here. A re-save replaces its own row, so it removes none.
                    if (await GetOrderByUritIdAsync(order.UritId) == null)
                        await CleanOldOrdersIfNeededAsync(connection, transaction);

                    // INSERT OR REPLACE on the urit_id primary key makes a re-save overwrite the
                    // existing row. SQLite does the replace by deleting and reinserting, so
                    // columns not listed here (sent_at, acked_at, error_message) come back NULL.
                    // Status and added_at are reset as well.
                    string sql = @"
                INSERT OR REPLACE INTO selvaren_orders 
                (urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                 birth_date, gender, age, weight, status, hl7_message, added_at, updated_at)
                VALUES 
                (@urit_id, @uuid, @version, @request_date, @name_of_animal, @name_of_owner,
                 @birth_date, @gender, @age, @weight, @status, @hl7_message, @added_at, @updated_at);";

                    using (var command = new SQLiteCommand(sql, connection, transaction))
                    {
                        // Header fields become empty strings when null; uuid in particular is
                        // declared NOT NULL. The optional fields further down are stored as NULL
                        // instead.
                        command.Parameters.AddWithValue("@urit_id", order.UritId);
                        command.Parameters.AddWithValue("@uuid", order.Uuid ?? "");
                        command.Parameters.AddWithValue("@version", order.Version ?? "");
                        command.Parameters.AddWithValue("@request_date", order.RequestDate ?? "");
                        command.Parameters.AddWithValue("@name_of_animal", order.NameOfAnimal ?? "");
                        command.Parameters.AddWithValue("@name_of_owner", order.NameOfOwner ?? "");
                        command.Parameters.AddWithValue("@birth_date", (object)order.BirthDate ?? DBNull.Value);
                        command.Parameters.AddWithValue("@gender", (object)order.Gender ?? DBNull.Value);
                        command.Parameters.AddWithValue("@age", (object)order.Age ?? DBNull.Value);
                        command.Parameters.AddWithValue("@weight", (object)order.Weight ?? DBNull.Value);
                        // Every save, a re-save included, puts the order back to NEW, so
                        // GetNewOrdersAsync returns it again.
                        command.Parameters.AddWithValue("@status", "NEW");
                        command.Parameters.AddWithValue("@hl7_message", (object)order.Hl7Message ?? DBNull.Value);
                        // Both timestamps use the local clock. added_at drives both cleanup and
                        // listing order, so a re-save moves the order to the newest position.
                        command.Parameters.AddWithValue("@added_at", DateTime.Now);
                        command.Parameters.AddWithValue("@updated_at", DateTime.Now);

                        // Captured before execution so the report still holds the values when
                        // ExecuteNonQuery throws.
                        sqlParams = FormatSqlParameters(command);
                        await Task.Run(() => command.ExecuteNonQuery());
                    }

                    // Clears the old test rows first. Test rows have their own autoincrement id
                    // and no uniqueness on code, so without this a re-save would append the new
                    // list to the old one.
                    using (var deleteCommand = new SQLiteCommand(
                        "DELETE FROM selvaren_order_tests WHERE urit_id = @urit_id;", 
                        connection, transaction))
                    {
                        deleteCommand.Parameters.AddWithValue("@urit_id", order.UritId);
                        await Task.Run(() => deleteCommand.ExecuteNonQuery());
                    }

                    // A null or empty list leaves the order with no test rows.
                    if (order.ResearchRequest != null && order.ResearchRequest.Count > 0)
                    {
                        // sequence_number records list position starting at 1. For example,
                        // ["GLU", "ALT"] stores GLU as 1 and ALT as 2, and reads sort by this
                        // column to rebuild the same order.
                        int sequence = 1;
                        foreach (string testCode in order.ResearchRequest)
                        {
                            using (var testCommand = new SQLiteCommand(@"
                            INSERT INTO selvaren_order_tests (urit_id, test_code, sequence_number)
                            VALUES (@urit_id, @test_code, @sequence_number);", 
                                connection, transaction))
                            {
                                testCommand.Parameters.AddWithValue("@urit_id", order.UritId);
                                testCommand.Parameters.AddWithValue("@test_code", testCode);
                                testCommand.Parameters.AddWithValue("@sequence_number", sequence);
                                await Task.Run(() => testCommand.ExecuteNonQuery());
                                sequence++;
                            }
                        }
                    }

                    // None of the cleanup, upsert or test changes above are kept unless this
                    // commit runs.
                    transaction.Commit();
                }
                catch (DatabaseException)
                {
                    // A DatabaseException, such as one from cleanup, already carries its own
                    // details. It is rolled back and rethrown without wrapping.
                    transaction.Rollback();
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception is wrapped with code RAErr017, the order's urit_id and
                    // uuid, the upsert SQL and whatever parameters were captured so far.
                    transaction.Rollback();
                    throw new DatabaseException("RAErr017",
                        $"DB error while saving order. uritId={order.UritId}, uuid={order.Uuid ?? "null"}",
                        @"
                INSERT OR REPLACE INTO selvaren_orders 
                (urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                 birth_date, gender, age, weight, status, hl7_message, added_at, updated_at)
                VALUES 
                (@urit_id, @uuid, @version, @request_date, @name_of_animal, @name_of_owner,
                 @birth_date, @gender, @age, @weight, @status, @hl7_message, @added_at, @updated_at);",
                        sqlParams, _databaseManager.DatabasePath, ex);
                }
            }
        }

        /// <summary>
        /// Loads one order by urit_id, or returns null when no row matches. The order row and its
        /// tests are read with two queries on the same connection. Tests come back sorted by
        /// sequence_number, so ResearchRequest matches the list that was saved.
        /// </summary>
        public async Task<RequestPost> GetOrderByUritIdAsync(long uritId)
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = @"
                        SELECT urit_id, uuid, version, request_date, name_of_animal, name_of_owner,
                               birth_date, gender, age, weight, status, hl7_message
                        FROM selvaren_orders
                        WHERE urit_id = @urit_id;";

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@urit_id", uritId);
                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            // At most one row can match, because urit_id is the primary key.
                            if (await reader.ReadAsync())
                            {
                                // Each NULL column maps to null, except status, which reads as
                                // "NEW" when NULL. ResearchRequest starts as an empty list, so an
                                // order without tests returns an empty list rather than null.
                                var order = new RequestPost
                                {
                                    UritId = reader.GetInt64(0),
                                    Uuid = reader.IsDBNull(1) ? null : reader.GetString(1),
                                    Version = reader.IsDBNull(2) ? null : reader.GetString(2),
                                    RequestDate = reader.IsDBNull(3) ? null : reader.GetString(3),
                                    NameOfAnimal = reader.IsDBNull(4) ? null : reader.GetString(4),
                                    NameOfOwner = reader.IsDBNull(5) ? null : reader.GetString(5),
                                    BirthDate = reader.IsDBNull(6) ? null : reader.GetString(6),
                                    Gender = reader.IsDBNull(7) ? null : reader.GetString(7),
                                    Age = reader.IsDBNull(8) ? null : reader.GetString(8),
                                    Weight = reader.IsDBNull(9) ? null : reader.GetString(9),
                                    Status = reader.IsDBNull(10) ? "NEW" : reader.GetString(10),
                                    Hl7Message = reader.IsDBNull(11) ? null : reader.GetString(11),
                                    ResearchRequest = new List<string>()
                                };

                                using (var testsCommand = new SQLiteCommand(@"
                                    SELECT test_code FROM selvaren_order_tests 
                                    WHERE urit_id = @urit_id 
                                    ORDER BY sequence_number ASC;", connection))
                                {
                                    testsCommand.Parameters.AddWithValue("@urit_id", uritId);
                                    using (var testsReader = await Task.Run(() => testsCommand.ExecuteReader()))
                                    {
                                        while (await testsReader.ReadAsync())
                                            order.ResearchRequest.Add(testsReader.GetString(0));
                                    }
                                }

                                return order;
                            }
                        }
                    }
                }
                // Reached only when no row has this urit_id.
                return null;
            }
            catch (DatabaseException)
            {
                // Rethrown unchanged so its original code and SQL are kept.
                throw;
            }
            catch (Exception ex)
            {
                // The parameter text is built by hand here, since the failing command may not hold
                // its parameters yet.
                string sqlParams = "@urit_id=" + uritId;
                throw new DatabaseException("RAErr018",
                    $"DB error while getting order by uritId. uritId={uritId}",
                    "SELECT urit_id, uuid, version, request_date, name_of_animal, name_of_owner, birth_date, gender, age, weight, status, hl7_message FROM selvaren_orders WHERE urit_id = @urit_id;",
                    sqlParams, _databaseManager.DatabasePath, ex);
            }
        }

        /// <summary>
        /// Returns every order with status NEW, oldest added_at first. The query reads ids only.
        /// Each id is then loaded in full through GetOrderByUritIdAsync, which makes its own
        /// GetConnection call while this reader is still open. An id whose row is gone by then
        /// comes back null and is skipped.
        /// </summary>
        public async Task<List<RequestPost>> GetNewOrdersAsync()
        {
            try
            {
                var orders = new List<RequestPost>();
                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = @"
                        SELECT urit_id FROM selvaren_orders
                        WHERE status = @status
                        ORDER BY added_at ASC;";

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@status", "NEW");
                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            while (await reader.ReadAsync())
                            {
                                long uritId = reader.GetInt64(0);
                                var order = await GetOrderByUritIdAsync(uritId);
                                if (order != null)
                                    orders.Add(order);
                            }
                        }
                    }
                }
                return orders;
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                string sqlParams = "@status=NEW";
                throw new DatabaseException("RAErr018",
                    "DB error while getting new orders",
                    "SELECT urit_id FROM selvaren_orders WHERE status = @status ORDER BY added_at ASC;",
                    sqlParams, _databaseManager.DatabasePath, ex);
            }
        }

        /// <summary>
        /// Sets status, updated_at and error_message for one order. Status "SENT" also sets
        /// sent_at, and "ACKED" also sets acked_at; the match is exact and case-sensitive.
        /// error_message is always written, so omitting errorMessage clears any earlier message. An
        /// unknown urit_id updates no row and raises no error.
        /// </summary>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = @"
                        UPDATE selvaren_orders 
                        SET status = @status, 
                            updated_at = @updated_at,
                            error_message = @error_message";

                    // This branch and the one at the parameter step must choose the same status
                    // case, so each placeholder in the text gets a value.
                    if (status == "SENT")
                        sql += ", sent_at = @sent_at";
                    else if (status == "ACKED")
                        sql += ", acked_at = @acked_at";

                    sql += " WHERE urit_id = @urit_id;";

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@status", status);
                        command.Parameters.AddWithValue("@updated_at", DateTime.Now);
                        command.Parameters.AddWithValue("@error_message", (object)errorMessage ?? DBNull.Value);
                        command.Parameters.AddWithValue("@urit_id", uritId);

                        if (status == "SENT")
                            command.Parameters.AddWithValue("@sent_at", DateTime.Now);
                        else if (status == "ACKED")
                            command.Parameters.AddWithValue("@acked_at", DateTime.Now);

                        await Task.Run(() => command.ExecuteNonQuery());
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The report lists only the parameters present on every call.
                string sqlParams = $"@urit_id={uritId}, @status={status}, @error_message={errorMessage ?? "null"}";
                throw new DatabaseException("RAErr019",
                    $"DB error while updating order status. uritId={uritId}, status={status}",
                    "UPDATE selvaren_orders SET status = @status, updated_at = @updated_at, error_message = @error_message WHERE urit_id = @urit_id;",
                    sqlParams, _databaseManager.DatabasePath, ex);
            }
        }

        /// <summary>
        /// Counts all orders, and the orders in each of four statuses, in one aggregate query over
        /// selvaren_orders. A row whose status is none of the four adds only to Total.
        /// </summary>
        public async Task<OrderStatistics> GetStatisticsAsync()
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                {
                    // COUNT(*) over an empty table gives 0, but SUM over no rows gives NULL, which
                    // the reader mapping below has to handle.
                    string sql = @"
                        SELECT 
                            COUNT(*) as total,
                            SUM(CASE WHEN status = @new THEN 1 ELSE 0 END) as new_count,
                            SUM(CASE WHEN status = @sent THEN 1 ELSE 0 END) as sent_count,
                            SUM(CASE WHEN status = @acked THEN 1 ELSE 0 END) as acked_count,
                            SUM(CASE WHEN status = @error THEN 1 ELSE 0 END) as error_count
                        FROM selvaren_orders;";

                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@new", "NEW");
                        command.Parameters.AddWithValue("@sent", "SENT");
                        command.Parameters.AddWithValue("@acked", "ACKED");
                        command.Parameters.AddWithValue("@error", "ERROR");

                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            if (await reader.ReadAsync())
                            {
                                return new OrderStatistics
                                {
                                    Total = reader.GetInt32(0),
                                    New = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                                    Sent = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                                    Acked = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                    Error = reader.IsDBNull(4) ? 0 : reader.GetInt32(4)
                                };
                            }
                        }
                    }
                }
                return new OrderStatistics();
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DatabaseException("RAErr018",
                    "DB error while getting order statistics",
                    "SELECT COUNT(*), SUM(CASE WHEN status='NEW' THEN 1 ELSE 0 END), ... FROM selvaren_orders;",
                    "none", _databaseManager.DatabasePath, ex);
            }
        }

        /// <summary>
        /// Returns one page of orders, newest added_at first, with pages numbered from 1. offset =
        /// (page - 1) * pageSize, so page 3 with size 20 skips 40 orders and returns orders 41 to
        /// 60. As in GetNewOrdersAsync, ids are read first and each order is then loaded in full,
        /// skipping any that disappear in between.
        /// </summary>
        public async Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize)
        {
            try
            {
                var orders = new List<RequestPost>();
                using (var connection = _databaseManager.GetConnection())
                {
                    string sql = @"
                        SELECT urit_id FROM selvaren_orders
                        ORDER BY added_at DESC
                        LIMIT @pageSize OFFSET @offset;";

                    int offset = (page - 1) * pageSize;
                    using (var command = new SQLiteCommand(sql, connection))
                    {
                        command.Parameters.AddWithValue("@pageSize", pageSize);
                        command.Parameters.AddWithValue("@offset", offset);

                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            while (await reader.ReadAsync())
                            {
                                long uritId = reader.GetInt64(0);
                                var order = await GetOrderByUritIdAsync(uritId);
                                if (order != null)
                                    orders.Add(order);
                            }
                        }
                    }
                }
                return orders;
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                string sqlParams = $"@pageSize={pageSize}, @offset={(page - 1) * pageSize}";
                throw new DatabaseException("RAErr018",
                    $"DB error while getting all orders. page={page}, pageSize={pageSize}",
                    "SELECT urit_id FROM selvaren_orders ORDER BY added_at DESC LIMIT @pageSize OFFSET @offset;",
                    sqlParams, _databaseManager.DatabasePath, ex);
            }
        }

        /// <summary>
        /// Returns the number of rows in selvaren_orders. A null scalar maps to 0, and
        /// Convert.ToInt32 turns the scalar into an int whatever numeric type it arrives as.
        /// </summary>
        public async Task<int> GetTotalOrdersCountAsync()
        {
            try
            {
                using (var connection = _databaseManager.GetConnection())
                using (var command = new SQLiteCommand(
                    "SELECT COUNT(*) FROM selvaren_orders;", connection))
                {
                    object result = await Task.Run(() => command.ExecuteScalar());
                    return result != null ? Convert.ToInt32(result) : 0;
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DatabaseException("RAErr018",
                    "DB error while getting total orders count",
                    "SELECT COUNT(*) FROM selvaren_orders;",
                    "none", _databaseManager.DatabasePath, ex);
            }
        }

        /// <summary>
        /// Removes the single oldest order once the table holds 100 or more rows, so each new order
        /// displaces one old one. Example: at 100 rows, the order with the smallest added_at and
        /// its tests are deleted, and the insert that follows brings the count back to 100. At 99
        /// rows nothing is deleted. All commands are bound to the caller's connection and
        /// transaction.
        /// </summary>
        private async Task CleanOldOrdersIfNeededAsync(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            try
            {
                int count;
                using (var countCommand = new SQLiteCommand(
                    "SELECT COUNT(*) FROM selvaren_orders;", connection, transaction))
                {
                    count = await Task.Run(() => Convert.ToInt32(countCommand.ExecuteScalar()));
                }

                if (count >= 100)
                {
                    // Test rows are deleted first because their urit_id is found through the
                    // oldest order row. Once that row is gone, the subquery would point at a
                    // different order.
                    using (var deleteTestsCommand = new SQLiteCommand(@"
                        DELETE FROM selvaren_order_tests 
                        WHERE urit_id = (
                            SELECT urit_id FROM selvaren_orders 
                            ORDER BY added_at ASC 
                            LIMIT 1
                        );", connection, transaction))
                    {
                        await Task.Run(() => deleteTestsCommand.ExecuteNonQuery());
                    }

                    // The same subquery, now removing the order row itself.
                    using (var deleteOrderCommand = new SQLiteCommand(@"
                        DELETE FROM selvaren_orders 
                        WHERE urit_id = (
                            SELECT urit_id FROM selvaren_orders 
                            ORDER BY added_at ASC 
                            LIMIT 1
                        );", connection, transaction))
                    {
                        await Task.Run(() => deleteOrderCommand.ExecuteNonQuery());
                    }
                }
            }
            catch (DatabaseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Reported under RAErr017, the save error code, because this method runs only
                // within SaveOrderAsync.
                throw new DatabaseException("RAErr017",
                    "DB error while cleaning old orders",
                    "SELECT COUNT(*) FROM selvaren_orders; DELETE FROM selvaren_orders WHERE urit_id = (SELECT urit_id FROM selvaren_orders ORDER BY added_at ASC LIMIT 1);",
                    "none", _databaseManager.DatabasePath, ex);
            }
        }
    }
}
