/*
 * Carries a pending TOTP setup's user id and secret.
 */
namespace Brilelin.Infrastructure.Authentication;

internal sealed record TotpSetup(string UserId, string Secret);
