using System.Data;

using GallaTor.Data.Example;

namespace GallaTor.Data.Tests;

/// <summary>
/// Un DBWorker qui essaie trois fois d'ouvrir sa connexion, sans attendre, et compte les échecs.
/// </summary>
public sealed class RetryingWorker(DbConnectionString cnxString, IServiceProvider serviceProvider) : SqliteDBWorker(cnxString, serviceProvider)
{
    public int FailedAttempts { get; private set; }

    /// <summary>
    /// Three attempts, so a file that cannot be opened leaves FailedAttempts at 3, as the
    /// unavailable-database test expects.
    /// </summary>
    protected override int MaxConnectionRetries => 3;

    protected override int BaseRetryDelay => 1;

    /// <summary>
    /// Both the sync and async failure hooks count, so the total holds whichever open path runs.
    /// </summary>
    protected override void OnConnectionOpenFailed(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts) => FailedAttempts++;

    protected override Task OnConnectionOpenFailedAsync(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts, CancellationToken cancellationToken)
    {
        FailedAttempts++;
        return Task.CompletedTask;
    }
}
