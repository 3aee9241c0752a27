namespace GallaTor.Data;

/// <summary>
/// Defines the source <see cref="System.Data.DataTable"/> of a data-table-based bulk copy operation.
/// </summary>
/// <remarks>
/// Extend this class to add any extra source-specific parameters.
/// </remarks>
public class BaseDataTableBulkCopyParams : BaseBulkCopyParams {

    /// <summary>
    /// Gets or sets the <see cref="System.Data.DataTable"/> whose rows are to be written to the target table.
    /// </summary>
    public required System.Data.DataTable SourceTable { get; set; }

}
