/*
 * Defines the admin-side admission contract. Every member takes a sessionToken string and a
 * CancellationToken and completes asynchronously. Most members return an AdminEndpointResult, but
 * the three export members return an AdminDocumentResult instead. Identifiers such as examId,
 * userId, accountId, planId, recordId and placementId arrive as plain strings next to any
 * JsonObject body, so parsing them is left to implementations. Members with the AdmissionSchool
 * prefix read without any exam id, unlike the exam-scoped members above them.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Brilelin.Application.Authentication;

namespace Brilelin.Application.Administration;

public interface IAdminAdmissionService
{
    Task<AdminEndpointResult> GetAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetQualificationsAsync(string sessionToken, CancellationToken cancellationToken);
    /// <summary>
    /// Saves one user's qualification within an exam, keyed by both examId and userId, whereas
    /// SaveQualificationsAsync below takes only examId plus a body.
    /// </summary>
    Task<AdminEndpointResult> SaveQualificationAsync(string sessionToken, string examId, string userId, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SaveQualificationsAsync(string sessionToken, string examId, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> CreateAccountAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> UpdateAccountAsync(string sessionToken, string accountId, JsonObject body, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the create and update members, the reset takes no body, so the caller supplies
    /// nothing beyond the accountId.
    /// </summary>
    Task<AdminEndpointResult> ResetAccountPasswordAsync(string sessionToken, string accountId, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SaveSettingAsync(string sessionToken, string examId, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SavePlanAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> ReviewPlanAsync(string sessionToken, string planId, JsonObject body, CancellationToken cancellationToken);
    /// <summary>
    /// The action arrives as a free string beside examId and body, so which actions exist and how
    /// an unknown one is answered is decided by the implementation.
    /// </summary>
    Task<AdminEndpointResult> RunActionAsync(string sessionToken, string examId, string action, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> ReviewReportingAsync(string sessionToken, string recordId, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> ReviewWithdrawalAsync(string sessionToken, string placementId, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetAdmissionSchoolNoticeTemplateAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetAdmissionSchoolContextAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetAdmissionSchoolPlansAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SaveAdmissionSchoolPlanAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SaveAdmissionSchoolNoticeTemplateAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetAdmissionSchoolReportingAsync(string sessionToken, CancellationToken cancellationToken);
    /// <summary>
    /// This export and the import below are the only AdmissionSchool reporting members scoped by
    /// examId. The export returns an AdminDocumentResult rather than an endpoint result.
    /// </summary>
    Task<AdminDocumentResult> ExportAdmissionSchoolReportingAsync(string sessionToken, string examId, CancellationToken cancellationToken);
    /// <summary>
    /// Takes the uploaded content as a raw byte array rather than a JsonObject, so decoding the
    /// file format is left to the implementation.
    /// </summary>
    Task<AdminEndpointResult> ImportAdmissionSchoolReportingAsync(string sessionToken, string examId, byte[] content, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SaveAdmissionSchoolReportingDraftAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    /// <summary>
    /// Shares its parameter list with SaveAdmissionSchoolReportingScanAsync below, so any
    /// difference between preview and save lives only in the implementation.
    /// </summary>
    Task<AdminEndpointResult> PreviewAdmissionSchoolReportingScanAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SaveAdmissionSchoolReportingScanAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SubmitAdmissionSchoolReportingAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> SaveAdmissionSchoolReportingDecisionAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> GetAdmissionSchoolPlacementsAsync(string sessionToken, CancellationToken cancellationToken);
    Task<AdminDocumentResult> ExportAdmissionSchoolPlacementsAsync(string sessionToken, string examId, CancellationToken cancellationToken);
    /// <summary>
    /// Single-placement review keyed by placementId, whereas ReviewAdmissionSchoolPlacementsAsync
    /// below takes no id, only a body.
    /// </summary>
    Task<AdminEndpointResult> ReviewAdmissionSchoolPlacementAsync(string sessionToken, string placementId, JsonObject body, CancellationToken cancellationToken);
    Task<AdminEndpointResult> ReviewAdmissionSchoolPlacementsAsync(string sessionToken, JsonObject body, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the other two exports, this one selects its ledger by a kind string and receives a
    /// read-only string-to-string filters map instead of an examId.
    /// </summary>
    Task<AdminDocumentResult> ExportAdminLedgerAsync(
        string sessionToken,
        string kind,
        IReadOnlyDictionary<string, string> filters,
        CancellationToken cancellationToken);
}
