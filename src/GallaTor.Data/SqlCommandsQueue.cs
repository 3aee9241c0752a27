namespace GallaTor.Data;

/// <summary>
/// The queue of SQL commands to run in one transaction.
/// </summary>
public sealed class SqlCommandsQueue : Queue<UpdateSqlCommand> {
}
