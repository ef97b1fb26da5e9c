/*
 * Runs database startup work from an IServiceProvider: within one async scope it awaits the
 * initializer, then the admin result statistics backfill.
 */
using Brilelin.Infrastructure.Administration;
using Microsoft.Extensions.DependencyInjection;

namespace Brilelin.Infrastructure.Data;

public static class DatabaseInitializationExtensions
{
    public static async Task InitializeBrilelinDatabaseAsync(
        this IServiceProvider serviceProvider,
        CancellationToken cancellationToken = default)
    {
        // Both services resolve from this scope and are disposed asynchronously when the method
        // returns or throws.
        await using var scope = serviceProvider.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<DatabaseInitializer>().InitializeAsync(cancellationToken);
        await scope.ServiceProvider.GetRequiredService<AdminResultStatisticsBackfillService>().EnsureAsync(
            cancellationToken);
    }
}
