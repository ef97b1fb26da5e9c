// Example host of the exam-registration back end: builds the options from the environment (and a
// .env file at the root), registers the services, initialises the database, signs in as the initial
// admin, creates a school and lists the schools, printing each JSON body.
// Usage: dotnet run --project examples/BackendExample [-- <application root>]
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
using Brilelin.Application.Authentication;
using Brilelin.Infrastructure;
using Brilelin.Infrastructure.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;
using Brilelin.Infrastructure.Configuration;
using Brilelin.Infrastructure.Data;
using Brilelin.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;

// A relative root argument is resolved against the current directory.
var root = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.GetCurrentDirectory();
// Must run before the options are built, since each FromEnvironment reads variables the .env file
// may supply.
EnvironmentFile.Load(root);
var services = new ServiceCollection().AddBrilelinInfrastructure(
    DatabaseOptions.FromEnvironment(root, production: false),
    DocumentVerificationOptions.FromEnvironment(production: false),
    AuthenticationOptions.FromEnvironment(production: false),
    new CandidateMigrationOptions(false),
    new AdminMigrationOptions(false));
await using var provider = services.BuildServiceProvider();
// The database must be initialised before the first service call, including the login.
await provider.InitializeBrilelinDatabaseAsync();

// Each call gets its own scope, so scoped services are disposed as soon as it finishes.
async Task<T> Call<T>(Func<IServiceProvider, Task<T>> call)
{
    await using var scope = provider.CreateAsyncScope();
    return await call(scope.ServiceProvider);
}

var readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var username = Environment.GetEnvironmentVariable("INITIAL_ADMIN_USERNAME") ?? "admin";
var password = Environment.GetEnvironmentVariable("INITIAL_ADMIN_PASSWORD") ?? "Admin123!";
var login = await Call(scope => scope.GetRequiredService<IAuthenticationService>().LoginAsync(username, password, CancellationToken.None));
Console.WriteLine($"login {login.StatusCode}: {login.Body.ToJsonString(readable)}");
// The token is the value of the first name=value pair of Set-Cookie. Without a cookie it is "",
// and the admin calls that follow run without a session.
var token = login.SetCookie?.Split(';')[0].Split('=', 2)[1] ?? "";

// A UTC HHmmss suffix keeps school codes distinct across reruns made in different seconds.
var code = $"EX{DateTime.UtcNow:HHmmss}";
var created = await Call(scope => scope.GetRequiredService<IAdminOrganizationService>().CreateSchoolAsync(
    token, new JsonObject { ["name"] = $"示例学校 {code}", ["code"] = code, ["address"] = "示例路 1 号" }, CancellationToken.None));
Console.WriteLine($"create school {created.StatusCode}: {created.Body.ToJsonString(readable)}");
var schools = await Call(scope => scope.GetRequiredService<IAdminReadService>().GetSchoolsAsync(token, CancellationToken.None));
Console.WriteLine($"schools {schools.StatusCode}: {schools.Body.ToJsonString(readable)}");
// Exit 0 only when all three calls succeed; creation may answer 200 or 201.
return login.StatusCode == 200 && created.StatusCode is 200 or 201 && schools.StatusCode == 200 ? 0 : 1;
