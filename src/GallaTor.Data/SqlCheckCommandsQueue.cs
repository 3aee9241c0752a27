namespace GallaTor.Data;

/// <summary>
/// The queue of module checks of a database upgrader.
/// </summary>
public sealed class SqlCheckCommandsQueue : Queue<SqlCheckCommand> {
}
