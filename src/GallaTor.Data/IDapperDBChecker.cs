namespace GallaTor.Data;
/// <summary>
/// Interface for version-aware database checker
/// </summary>
public interface IDapperDBChecker : IDisposable
{
	DapperDBWorker DB { get; }
	DBId DatabaseUniqueID { get; }
	VersionDb CurrentLibraryVersion { get; }
	VersionDb CurrentDatabaseVersion { get; }

	/// <summary>
	/// The checker is IDisposable, so dispose it after checking.
	/// </summary>
	bool CheckDatabase();
}
