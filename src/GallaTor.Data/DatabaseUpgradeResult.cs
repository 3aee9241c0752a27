namespace GallaTor.Data;

/// <summary>
/// Wich result come after a database upgrade
/// </summary>
public enum DatabaseUpgradeResult
{
	/// <summary>
	/// Everything is good
	/// </summary>
	NoUpgradeNeeded = 0,
	/// <summary>
	/// Everything is good and the database is up to date
	/// </summary>
	UpgradeSuccess = 1,
	/// <summary>
	/// Partial success because some modules are not ready
	/// </summary>
	UpgradePartialSuccess = 2,
	/// <summary>
	/// Error during upgrade
	/// </summary>
	UpgradeError = 3
}
