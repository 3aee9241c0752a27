namespace GallaTor.Data;

/// <summary>
/// The queue of SQL commands to run in one transaction.
/// </summary>
public sealed class SqlCommandsQueue : System.Collections.Generic.Queue<UpdateSqlCommand> {
}
