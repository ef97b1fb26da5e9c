using System.Text.Json.Nodes;
using Brilelin.Application.Authentication;
using Brilelin.Infrastructure;
using Brilelin.Infrastructure.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;
using Brilelin.Infrastructure.Data;
using Brilelin.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Backend.Tests;

/// <summary>
/// A seeded SQLite database in a temp folder (or the given database, as it is) and the container
/// AddBrilelinInfrastructure builds over it, as a host would use them: one scope per call.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    /// <summary>
    /// The folder is deleted in DisposeAsync, after the provider.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly DatabaseOptions? _options;
    public string DatabasePath => _folder.File("exam.sqlite");
    public ServiceProvider Provider { get; private set; } = null!;

    public BackendFixture() { }

    /// <summary>
    /// A database given here is used as it is: it is never seeded, and its options go straight to
    /// the container.
    /// </summary>
    internal BackendFixture(DatabaseOptions options) => _options = options;

    public async Task InitializeAsync()
    {
        var options = _options ?? DatabaseOptions.CreateSqlite(DatabasePath);
        // Only the fixture's own temp database is seeded.
        if (_options is null)
            await new DatabaseMaintenanceService(options).ExecuteAsync(DatabaseMaintenanceMode.Seed, DatabasePath, false, false, CancellationToken.None);
        Provider = new ServiceCollection().AddBrilelinInfrastructure(options, DocumentVerificationOptions.FromEnvironment(false),
            AuthenticationOptions.FromEnvironment(false), new CandidateMigrationOptions(false), new AdminMigrationOptions(false)).BuildServiceProvider();
        await Provider.InitializeBrilelinDatabaseAsync();
    }

    public async Task DisposeAsync()
    {
        // The provider goes first, so its connections are released before the folder holding the
        // file is removed.
        await Provider.DisposeAsync();
        _folder.Dispose();
    }

    public async Task<T> Call<TService, T>(Func<TService, Task<T>> call) where TService : notnull
    {
        // Each call gets a fresh scope, so scoped services and their state end with the call.
        await using var scope = Provider.CreateAsyncScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>Signs in and returns the session token from the hz_session cookie.</summary>
    public async Task<string> LoginAsync(string username, string password = "12345678")
    {
        var result = await Call<IAuthenticationService, AuthenticationEndpointResult>(service => service.LoginAsync(username, password, CancellationToken.None));
        Assert.Equal(200, result.StatusCode);
        // The 200 check above runs before SetCookie is read, so a failed login shows as an assert
        // rather than a null dereference.
        return result.SetCookie!.Split(';')[0]["hz_session=".Length..];
    }

    /// <summary>An exam whose registration and admit-card windows are open now, with two subjects.</summary>
    public async Task<JsonObject> CreateOpenExamAsync(string adminToken, string code)
    {
        var now = DateTimeOffset.UtcNow;
        // This gives UTC with milliseconds and Z. At(-1) is exactly one day before now.
        string At(int days) => now.AddDays(days).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        var created = await Call<Brilelin.Application.Administration.IAdminExamManagementService, Brilelin.Application.Administration.AdminEndpointResult>(service => service.CreateAsync(adminToken, new JsonObject
        {
            ["name"] = "测试考试 " + code, ["code"] = code, ["status"] = "published", ["passPolicy"] = "none",
            ["registrationStart"] = At(-1), ["registrationEnd"] = At(30), ["examStart"] = At(40), ["examEnd"] = At(41),
            ["admitDownloadStart"] = At(-1), ["admitDownloadEnd"] = At(41),
            ["subjects"] = new JsonArray(new JsonObject { ["name"] = "语文", ["fullScore"] = 120, ["fee"] = 20 }, new JsonObject { ["name"] = "数学", ["fullScore"] = 120, ["fee"] = 25 })
        }, CancellationToken.None));
        Assert.Equal(201, created.StatusCode);
        return created.Body["exam"]!.AsObject();
    }

    public long Scalar(string sql) => TempFolder.Scalar(DatabasePath, sql);

    public List<string> ScalarList(string sql)
    {
        // Pooling=False closes the file on dispose, so no pooled handle keeps the SQLite file
        // open.
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={DatabasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read()) values.Add(reader.GetString(0));
        return values;
    }

    /// <summary>
    /// A string value comes back without quotes, any other node as JSON text, and null as "".
    /// </summary>
    public static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToJsonString() ?? "";
}
