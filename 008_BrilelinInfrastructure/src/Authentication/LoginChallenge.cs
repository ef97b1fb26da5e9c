/*
 * Carries a login challenge's user id and failed-attempt count.
 */
namespace Brilelin.Infrastructure.Authentication;

internal sealed record LoginChallenge(string UserId, int Attempts);
