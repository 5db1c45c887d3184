using System;

namespace Selvaren.Core.Data
{
    /// <summary>
    /// Исключение для ошибок работы с базой данных
    /// </summary>
    public class DatabaseException : Exception
    {
        /// <summary>
        /// Код ошибки базы данных
        /// </summary>
        public string ErrorCode { get; }

        /// <summary>
        /// SQL-запрос, вызвавший ошибку (если применимо)
        /// </summary>
        public string SqlQuery { get; }

        /// <summary>
        /// Параметры SQL-запроса (если применимо)
        /// </summary>
        public string SqlParameters { get; }

        /// <summary>
        /// Путь к базе данных
        /// </summary>
        public string DatabasePath { get; }

        public DatabaseException(
            string errorCode,
            string message,
            string sqlQuery = null,
            string sqlParameters = null,
            string databasePath = null,
            Exception innerException = null)
            : base(message, innerException)
        {
            // An error code is mandatory and null throws here, while the SQL, parameters and path
            // may stay null.
            ErrorCode = errorCode ?? throw new ArgumentNullException(nameof(errorCode));
            SqlQuery = sqlQuery;
            SqlParameters = sqlParameters;
            DatabasePath = databasePath;
        }

        /// <summary>
        /// Получить расширенное сообщение об ошибке с деталями
        /// </summary>
        public string GetExtendedMessage()
        {
            // Each section is appended only when non-empty, one per line. For example, code "E1",
            // message "fail" and only a path give "[E1] fail" followed by a "Database: " line.
            // Only the inner exception's own message is added, not its stack or deeper inner
            // exceptions.
            var extendedMessage = $"[{ErrorCode}] {Message}";
            
            if (!string.IsNullOrEmpty(SqlQuery))
                extendedMessage += $"\nSQL: {SqlQuery}";
            
            if (!string.IsNullOrEmpty(SqlParameters))
                extendedMessage += $"\nParameters: {SqlParameters}";
            
            if (!string.IsNullOrEmpty(DatabasePath))
                extendedMessage += $"\nDatabase: {DatabasePath}";
            
            if (InnerException != null)
                extendedMessage += $"\nInner Exception: {InnerException.Message}";

            return extendedMessage;
        }
    }
}
