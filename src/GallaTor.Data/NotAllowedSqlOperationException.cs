namespace GallaTor.Data
{
    /// <summary>
    /// La thrown if an action is request that not allow the method used
    /// </summary>
    public class NotAllowedSqlOperationException : Exception
    {
        string _databaseName;
        string _sqlStatement;
        string _callingMethodName;

        public NotAllowedSqlOperationException(string databaseName, string sqlStatement, string callingMethodName)
        {
            _databaseName = databaseName;
            _sqlStatement = sqlStatement;
            _callingMethodName = callingMethodName;
        }

        public string? DatabaseName => _databaseName;
        public string? SqlStatement => _sqlStatement;
        /// <summary>
        /// Appends "()" to the stored name, so "Execute" reads "Execute()". A null name still gives
        /// "()" because string concatenation treats null as empty.
        /// </summary>
        public string? CallingMethodName => _callingMethodName + "()";
    }
}
