/*
 * Declares public queries that take no session token. GetNoticeAsync and VerifyDocumentAsync
 * return a nullable JsonObject, while home and announcements are declared non-nullable.
 */
using System.Text.Json.Nodes;

namespace Brilelin.Application.Public;

public interface IPublicQueryService
{
    Task<JsonObject> GetHomeAsync(
        CancellationToken cancellationToken);

    Task<JsonObject?> GetNoticeAsync(
        string id,
        CancellationToken cancellationToken);

    Task<JsonObject> GetAnnouncementsAsync(
        CancellationToken cancellationToken);

    Task<JsonObject?> VerifyDocumentAsync(
        string code,
        CancellationToken cancellationToken);
}
