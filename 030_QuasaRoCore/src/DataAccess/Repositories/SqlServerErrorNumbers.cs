/*
 * Names well-known SQL Server error numbers as constants.
 */
namespace QuasaRo.Core.DataAccess.Repositories
{
    public static class SqlServerErrorNumbers
    {
        public const int ConstraintViolation = 2627;
        public const int SqlStatementConflictedWithConstraint = 547;
        public const int Deadlock = 1205;
        public const int CannotInserDuplicateKey = 2601;

        /// <summary>
        /// SQL Server's default number for RAISERROR with a message text.
        /// </summary>
        public const int CustomError = 50000;
    }
}
