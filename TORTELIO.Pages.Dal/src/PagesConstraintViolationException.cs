using System;

namespace TORTELIO.Pages.Dal
{
    /// <summary>
    /// Raised when PostgreSQL rejects a write because a database constraint was violated.
    /// </summary>
    public sealed class PagesConstraintViolationException: Exception
    {
        /// <summary>
        /// Both codes are kept as given and copied into the message, so a null constraint name
        /// leaves an empty gap in that text.
        /// </summary>
        public PagesConstraintViolationException (string sqlState, string constraintName, Exception innerException): base (
            $"Нарушено ограничение {constraintName} ({sqlState})",
            innerException)
        {
            SqlState = sqlState;
            ConstraintName = constraintName;
        }

        public string SqlState { get; }
        public string ConstraintName { get; }
        /// <summary>
        /// 23505 is the PostgreSQL SQLSTATE for unique_violation; any other code, such as a
        /// foreign-key or check failure, yields false.
        /// </summary>
        public bool IsUniqueViolation => SqlState == "23505";
    }
}
