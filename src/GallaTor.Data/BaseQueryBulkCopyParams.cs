using System.Text.Json.Serialization;

namespace GallaTor.Data;

/// <summary>
/// Defines the source query (command + database identifier) of a query-based bulk copy operation.
/// </summary>
/// <remarks>
/// Two SQL commands are required: one to count the source rows and one to read them.
/// Extend this class to add any extra source-specific parameters.
/// </remarks>
public class BaseQueryBulkCopyParams : BaseBulkCopyParams {

    /// <summary>
    /// Gets or sets the database identifier of the source database.
    /// </summary>
    [JsonConverter(typeof(DBIdJsonConverter))]
    public required DBId SourceDBId { get; set; }

    /// <summary>
    /// Gets or sets the SQL command returning a single integer count of source rows.
    /// Expected to be a <c>SELECT COUNT(*)</c> over the same projection and filter as
    /// <see cref="SourceSqlReaderCommand"/>, so that the reported total matches the streamed rows.
    /// </summary>
    public required string SourceSqlCountCommand { get; set; }

    /// <summary>
    /// Gets or sets the SQL command whose result set is streamed through the target writer.
    /// </summary>
    public required string SourceSqlReaderCommand { get; set; }

}
