/*
 * Every member takes a session token and completes asynchronously. All return
 * CandidateEndpointResult except the admit card, which returns CandidateDocumentResult. The
 * getters take no filters, but the results and admissions getters also receive a
 * verificationBaseUrl from the caller. Writes carry a JsonObject body, keyed where needed by
 * resultId or examId.
 */
using System.Text.Json.Nodes;
using Brilelin.Application.Administration;

namespace Brilelin.Application.Candidate;

/// <summary>
/// 候选人侧 Application 层服务。
/// </summary>
public interface ICandidateService
{
    Task<CandidateEndpointResult> GetDashboardAsync(string sessionToken, CancellationToken cancellationToken);
    Task<CandidateEndpointResult> GetNoticesAsync(string sessionToken, CancellationToken cancellationToken);
    Task<CandidateEndpointResult> GetProfileAsync(string sessionToken, CancellationToken cancellationToken);
    Task<CandidateEndpointResult> GetExamsAsync(string sessionToken, CancellationToken cancellationToken);
    Task<CandidateEndpointResult> GetRegistrationsAsync(string sessionToken, CancellationToken cancellationToken);
    /// <summary>
    /// verificationBaseUrl is a caller-supplied string, so the response can depend on it as well as
    /// on the session.
    /// </summary>
    Task<CandidateEndpointResult> GetResultsAsync(
        string sessionToken,
        string verificationBaseUrl,
        CancellationToken cancellationToken);
    Task<CandidateEndpointResult> GetAdmissionsAsync(
        string sessionToken,
        string verificationBaseUrl,
        CancellationToken cancellationToken);
    Task<CandidateEndpointResult> UpdateProfileAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<CandidateEndpointResult> CreateRegistrationAsync(
        string sessionToken,
        JsonObject body,
        CancellationToken cancellationToken);
    Task<CandidateEndpointResult> CreateScoreAppealAsync(
        string sessionToken,
        string resultId,
        JsonObject body,
        CancellationToken cancellationToken);
    /// <summary>
    /// Keyed by registrationId rather than an exam id, and returns a CandidateDocumentResult
    /// instead of an endpoint result.
    /// </summary>
    Task<CandidateDocumentResult> GetAdmitCardAsync(
        string sessionToken,
        string registrationId,
        CancellationToken cancellationToken);
    /// <summary>
    /// Scoped by examId with a body, the only candidate write keyed by an exam.
    /// </summary>
    Task<CandidateEndpointResult> UpdateAdmissionPreferencesAsync(
        string sessionToken,
        string examId,
        JsonObject body,
        CancellationToken cancellationToken);
}
