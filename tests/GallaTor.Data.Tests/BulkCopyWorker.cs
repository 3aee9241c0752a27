using GallaTor.Data.Example;
using GallaTor.Monitoring;

namespace GallaTor.Data.Tests;

/// <summary>
/// Un DBWorker dont la copie massive retourne <see cref="Result"/>, ou lève <see cref="Failure"/>, et garde les paramètres reçus.
/// </summary>
public sealed class BulkCopyWorker(DbConnectionString cnxString, IServiceProvider serviceProvider) : SqliteDBWorker(cnxString, serviceProvider)
{
    public long Result { get; set; }

    public Exception? Failure { get; set; }

    public List<BaseQueryBulkCopyParams> Received { get; } = [];

    /// <summary>
    /// Records the parameters before choosing the outcome, so Received holds them even when Failure
    /// is thrown.
    /// </summary>
    protected override long InternalBulkCopy(BaseQueryBulkCopyParams bulkParams, TickProgress progress)
    {
        Received.Add(bulkParams);
        return Failure == null ? Result : throw Failure;
    }

    protected override Task<long> InternalBulkCopyAsync(BaseQueryBulkCopyParams bulkParams, TickProgress progress, CancellationToken cancellationToken = default)
    {
        // Runs the synchronous path. A Failure is thrown by this call itself rather than returned
        // as a faulted task.
        return Task.FromResult(InternalBulkCopy(bulkParams, progress));
    }
}
