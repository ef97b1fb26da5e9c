/*
 * Declares private record types nested in the admission service to carry intermediate results: a
 * proposal pairing a candidate with its plan, category, preference order, bucket, scores and
 * capacity, and two resolution results holding either looked-up user, school, data and records or
 * an error.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using Brilelin.Application.Administration;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;

namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService : IAdminAdmissionService
{
    private sealed record Proposal(
        AdmissionCandidate Candidate,
        CandidateAdmissionRecord Plan,
        JsonObject Category,
        int PreferenceOrder,
        string Bucket,
        double CulturalScore,
        double FeatureScore,
        double TotalScore,
        int Capacity);

    private sealed record ResolvedScan(
        AuthenticationUser? User,
        AdminSchool? School,
        AdmissionData? Data,
        CandidateAdmissionRecord? Plan,
        CandidateAdmissionRecord? Record,
        CandidateAdmissionRecord? Placement,
        string Code,
        AdminEndpointResult? Error)
    {
        /// <summary>
        /// Builds a failure result in which every entity field is null and Code is empty, so only
        /// Error carries meaning.
        /// </summary>
        public static ResolvedScan Failed(AdminEndpointResult error)
        {
            return new ResolvedScan(null, null, null, null, null, null, "", error);
        }
    }

    private sealed record ResolvedReporting(
        AuthenticationUser? User,
        AdminSchool? School,
        AdmissionData? Data,
        CandidateAdmissionRecord? Plan,
        CandidateAdmissionRecord? Record,
        AdminEndpointResult? Error)
    {
        /// <summary>
        /// Same failure shape as the scan version but without Code or Placement; all entity fields
        /// are null.
        /// </summary>
        public static ResolvedReporting Failed(AdminEndpointResult error)
        {
            return new ResolvedReporting(null, null, null, null, null, error);
        }
    }
}
