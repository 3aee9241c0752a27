namespace GallaTor.Data;

/// <summary>
/// A SQL command checking one module (procedure, view or function) of a database: it succeeds when it affects at least one row.
/// </summary>
public sealed class SqlCheckCommand {
    /// <summary>
    /// ModuleType picks which count the check adds to in the upgrader's OK and error texts
    /// (procedures, views or functions).
    /// </summary>
    public SqlCheckCommand(SqlModuleType moduleType, string moduleName, string sqlCommand) {
        ModuleType = moduleType;
        ModuleName = moduleName;
        SqlCommand = sqlCommand;
    }

    public SqlModuleType ModuleType { get; }
    public string ModuleName { get; }
    public string SqlCommand { get; }
}
