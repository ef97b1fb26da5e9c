/*
 * Declares the authentication contract, and every member returns an AuthenticationEndpointResult.
 * RegisterAsync, LoginAsync and CompleteTotpLoginAsync take no session token, while every other
 * member requires one. TOTP setup pairs a begin step that needs the current password with an
 * enable step that needs a code. Regenerating recovery codes and disabling TOTP both demand the
 * password and a code.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Authentication;

public interface IAuthenticationService
{
    /// <summary>
    /// Gender is the only nullable parameter in this contract, and schoolId and classId arrive from
    /// the caller as plain strings.
    /// </summary>
    Task<AuthenticationEndpointResult> RegisterAsync(
        string name,
        string? gender,
        string password,
        string schoolId,
        string classId,
        CancellationToken cancellationToken);

    Task<AuthenticationEndpointResult> GetCurrentUserAsync(
        string sessionToken,
        CancellationToken cancellationToken);

    Task<AuthenticationEndpointResult> LoginAsync(
        string username,
        string password,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a challenge string and a code instead of a session token or credentials.
    /// </summary>
    Task<AuthenticationEndpointResult> CompleteTotpLoginAsync(
        string challenge,
        string code,
        CancellationToken cancellationToken);

    Task<AuthenticationEndpointResult> ChangePasswordAsync(
        string sessionToken,
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken);

    Task<AuthenticationEndpointResult> GetTotpStatusAsync(
        string sessionToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// Needs only the current password, with no code, unlike the regenerate and disable members
    /// below.
    /// </summary>
    Task<AuthenticationEndpointResult> BeginTotpSetupAsync(
        string sessionToken,
        string currentPassword,
        CancellationToken cancellationToken);

    Task<AuthenticationEndpointResult> EnableTotpAsync(
        string sessionToken,
        string code,
        CancellationToken cancellationToken);

    Task<AuthenticationEndpointResult> RegenerateRecoveryCodesAsync(
        string sessionToken,
        string currentPassword,
        string code,
        CancellationToken cancellationToken);

    Task<AuthenticationEndpointResult> DisableTotpAsync(
        string sessionToken,
        string currentPassword,
        string code,
        CancellationToken cancellationToken);

    Task<AuthenticationEndpointResult> LogoutAsync(
        string sessionToken,
        CancellationToken cancellationToken);
}
