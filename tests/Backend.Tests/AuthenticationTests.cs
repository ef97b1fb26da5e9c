using System.Text.Json.Nodes;
using Brilelin.Application.Administration;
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
/// xUnit gives every test in this class the same BackendFixture. Changes made by one test carry
/// into the later ones: self-registration switched on, a saved number rule, TOTP turned on and off
/// for hz03admin.
/// </summary>
public class AuthenticationTests(BackendFixture backend) : IClassFixture<BackendFixture>
{
    private static readonly CancellationToken None = CancellationToken.None;

    private Task<AuthenticationEndpointResult> Auth(Func<IAuthenticationService, Task<AuthenticationEndpointResult>> call) => backend.Call(call);

    [Fact]
    public async Task LoginCurrentUserAndLogout()
    {
        Assert.Equal(401, (await Auth(service => service.LoginAsync("admin", "wrong-password", None))).StatusCode);
        // Signing in as ADMIN and reading back admin shows that the username lookup ignores case.
        var token = await backend.LoginAsync("ADMIN");
        var current = await Auth(service => service.GetCurrentUserAsync(token, None));
        Assert.Equal("admin", BackendFixture.Text(current.Body["user"]!["username"]));
        Assert.NotEmpty(current.Body["permissions"]!.AsArray());
        var logout = await Auth(service => service.LogoutAsync(token, None));
        // A Max-Age of 0 tells the browser to drop the hz_session cookie at once.
        Assert.Contains("Max-Age=0", logout.SetCookie);
        // The old token no longer resolves to a user after logout.
        Assert.Null((await Auth(service => service.GetCurrentUserAsync(token, None))).Body["user"]);
    }

    [Fact]
    public async Task AResetPasswordMustBeChangedFirst()
    {
        var admin = await backend.LoginAsync("admin");
        var reset = await backend.Call<IAdminCandidateManagementService, AdminEndpointResult>(service => service.ResetPasswordAsync(admin, "profile_0010", None));
        var temporary = BackendFixture.Text(reset.Body["temporaryPassword"]);
        var token = await backend.LoginAsync("2026-HZ01-F-0005", temporary);
        // The temporary password signs in, but the account stays flagged until the password is
        // changed.
        Assert.True((await Auth(service => service.GetCurrentUserAsync(token, None))).Body["user"]!["mustChangePassword"]!.GetValue<bool>());
        // While the flag holds, TOTP setup is refused even with the correct password.
        Assert.Equal(400, (await Auth(service => service.BeginTotpSetupAsync(token, temporary, None))).StatusCode);
        Assert.Equal(400, (await Auth(service => service.ChangePasswordAsync(token, temporary, "short", None))).StatusCode);
        // A wrong current password gets 400 here, not the 401 that a failed login gets.
        Assert.Equal(400, (await Auth(service => service.ChangePasswordAsync(token, "not-current", "a-new-password", None))).StatusCode);
        var changed = await Auth(service => service.ChangePasswordAsync(token, temporary, "a-new-password", None));
        Assert.False(changed.Body["user"]!["mustChangePassword"]!.GetValue<bool>());
        await backend.LoginAsync("2026-HZ01-F-0005", "a-new-password");
    }

    [Fact]
    public async Task TotpSetupLoginRecoveryCodeAndDisable()
    {
        var totp = backend.Provider.GetRequiredService<TotpCompatibilityService>();
        // This counts 30-second TOTP steps since the Unix epoch. At second 1,700,000,010 the step
        // is 56,666,667.
        var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        var token = await backend.LoginAsync("hz03admin");
        Assert.Equal(400, (await Auth(service => service.BeginTotpSetupAsync(token, "wrong-password", None))).StatusCode);
        var setup = await Auth(service => service.BeginTotpSetupAsync(token, "12345678", None));
        var secret = BackendFixture.Text(setup.Body["secret"]);
        Assert.StartsWith("data:image/png;base64,", BackendFixture.Text(setup.Body["qrCode"]));
        // This picks a code that cannot equal the valid one for step - 1, so the 400 cannot come
        // from a lucky match.
        Assert.Equal(400, (await Auth(service => service.EnableTotpAsync(token, "000000" == totp.AtStep(secret, step - 1) ? "111111" : "000000", None))).StatusCode);
        var enabled = await Auth(service => service.EnableTotpAsync(token, totp.AtStep(secret, step - 1), None));
        var recovery = BackendFixture.Text(enabled.Body["recoveryCodes"]![0]);

        var challenge = await Auth(service => service.LoginAsync("hz03admin", "12345678", None));
        Assert.True(challenge.Body["requiresTotp"]!.GetValue<bool>());
        var challengeId = BackendFixture.Text(challenge.Body["challenge"]);
        // The step - 1 code already used to enable TOTP is refused here, while the current step's
        // code then passes.
        Assert.Equal(401, (await Auth(service => service.CompleteTotpLoginAsync(challengeId, totp.AtStep(secret, step - 1), None))).StatusCode);
        Assert.Equal(200, (await Auth(service => service.CompleteTotpLoginAsync(challengeId, totp.AtStep(secret, step), None))).StatusCode);

        var second = BackendFixture.Text((await Auth(service => service.LoginAsync("hz03admin", "12345678", None))).Body["challenge"]);
        var byRecovery = await Auth(service => service.CompleteTotpLoginAsync(second, recovery, None));
        Assert.True(byRecovery.Body["usedRecoveryCode"]!.GetValue<bool>());
        // Spending one recovery code leaves 7, so enabling issued 8.
        Assert.Equal(7, (await Auth(service => service.GetTotpStatusAsync(token, None))).Body["recoveryCodesRemaining"]!.GetValue<int>());

        // Disabling needs both the password and a code. The step + 1 code has not been used
        // before.
        Assert.Equal(200, (await Auth(service => service.DisableTotpAsync(token, "12345678", totp.AtStep(secret, step + 1), None))).StatusCode);
        // With TOTP off, the password alone returns 200 and no challenge.
        Assert.Equal(200, (await Auth(service => service.LoginAsync("hz03admin", "12345678", None))).StatusCode);
    }

    [Fact]
    public async Task SelfRegistrationWorksOnlyWhenSwitchedOn()
    {
        Task<AuthenticationEndpointResult> Register() => Auth(service => service.RegisterAsync("新考生", "女", "password-1", "school_hz4", "class_hz4_2", None));
        // Self-registration is off in the seeded data, so the attempt is refused with 403.
        Assert.Equal(403, (await Register()).StatusCode);
        var admin = await backend.LoginAsync("admin");
        await backend.Call<IAdminOrganizationService, AdminEndpointResult>(service => service.UpdateSelfRegistrationAsync(admin, new JsonObject { ["enabled"] = true }, None));
        var registered = await Register();
        Assert.Equal(201, registered.StatusCode);
        var number = BackendFixture.Text(registered.Body["registrationNumber"]);
        Assert.StartsWith($"{DateTime.Now.Year}-HZ04-F-", number);
        await backend.LoginAsync(number, "password-1");

        // Under a two-digit-year rule the numbers already given still count towards the sequence.
        var rule = new JsonObject
        {
            ["name"] = "两位年份", ["separator"] = "-",
            ["segments"] = new JsonArray(new JsonObject { ["type"] = "year", ["width"] = 2 }, new JsonObject { ["type"] = "school_code" }, new JsonObject { ["type"] = "sequence", ["width"] = 3 })
        };
        Assert.Equal(200, (await backend.Call<IAdminConfigurationService, AdminEndpointResult>(service => service.SaveNumberRuleAsync(admin, rule, None))).StatusCode);
        var first = BackendFixture.Text((await Register()).Body["registrationNumber"]);
        var second = BackendFixture.Text((await Register()).Body["registrationNumber"]);
        // Here year % 100 is formatted with 00, so 2026 gives 26 and a year like 2005 would give
        // 05.
        Assert.Equal($"{DateTime.Now.Year % 100:00}-HZ04-001", first);
        Assert.NotEqual(first, second);
        await backend.LoginAsync(second, "password-1");
    }

    /// <summary>
    /// The Redis session store (REDIS_SESSION_URL); where no Redis answers the test ends early,
    /// unless REQUIRE_REDIS is set, as CI does.
    /// </summary>
    [Fact]
    public async Task SessionsLiveInRedisWhenConfigured()
    {
        var url = Environment.GetEnvironmentVariable("TEST_REDIS_URL") ?? "redis://127.0.0.1:6379";
        // The options below read this variable. It is cleared in finally so that options built
        // later from the environment do not pick Redis.
        Environment.SetEnvironmentVariable("REDIS_SESSION_URL", url);
        ServiceProvider provider;
        try
        {
            var options = AuthenticationOptions.FromEnvironment(false);
            Assert.True(options.UsesRedis);
            provider = new ServiceCollection().AddBrilelinInfrastructure(DatabaseOptions.CreateSqlite(backend.DatabasePath), DocumentVerificationOptions.FromEnvironment(false),
                options, new CandidateMigrationOptions(false), new AdminMigrationOptions(false)).BuildServiceProvider();
            provider.EnsureNativeAuthenticationReady(options);
            // The store is resolved inside the try, so a failure to reach Redis can end the test
            // early through the catch.
            provider.GetRequiredService<IAuthenticationStateStore>();
        }
        catch (InvalidOperationException) when (Environment.GetEnvironmentVariable("REQUIRE_REDIS") is null)
        {
            // With REQUIRE_REDIS set, the filter is false and the exception fails the test.
            return;
        }
        finally
        {
            Environment.SetEnvironmentVariable("REDIS_SESSION_URL", null);
        }
        await using (provider)
        {
            // This provider is not the fixture's, so each call opens its own scope here in the
            // same way.
            async Task<AuthenticationEndpointResult> Call(Func<IAuthenticationService, Task<AuthenticationEndpointResult>> call)
            {
                await using var scope = provider.CreateAsyncScope();
                return await call(scope.ServiceProvider.GetRequiredService<IAuthenticationService>());
            }
            Assert.Equal("redis", provider.GetRequiredService<IAuthenticationStateStore>().Backend);
            var login = await Call(service => service.LoginAsync("admin", "12345678", None));
            // The cookie reads "hz_session=<token>; ...". The text before the first ';' is kept,
            // without its prefix.
            var token = login.SetCookie!.Split(';')[0]["hz_session=".Length..];
            Assert.Equal("admin", BackendFixture.Text((await Call(service => service.GetCurrentUserAsync(token, None))).Body["user"]!["username"]));
            await Call(service => service.LogoutAsync(token, None));
            Assert.Null((await Call(service => service.GetCurrentUserAsync(token, None))).Body["user"]);
        }
    }
}
