namespace GallaTor.Data;

/// <summary>
/// A SQL command to run during a database update, with optional log messages written before and after it.
/// </summary>
public sealed class UpdateSqlCommand {
    /// <summary>
    /// Empty log messages, so HasBeginLogMessage and HasEndLogMessage are both false.
    /// </summary>
    public UpdateSqlCommand(string sqlCommand)
        : this(sqlCommand, string.Empty, string.Empty) {
    }

    public UpdateSqlCommand(string sqlCommand, string beginLogMessage, string endLogMessage) {
        SqlCommand = sqlCommand;
        BeginLogMessage = beginLogMessage;
        EndLogMessage = endLogMessage;
    }

    public string SqlCommand { get; }
    public string BeginLogMessage { get; }
    public string EndLogMessage { get; }
    /// <summary>
    /// Both messages must be non-null, since Length is read here and in HasEndLogMessage.
    /// </summary>
    public bool HasBeginLogMessage => BeginLogMessage.Length > 0;
    public bool HasEndLogMessage => EndLogMessage.Length > 0;
}
