/*
 * Works out whether the native candidate interface is switched on, from a configured flag or an
 * environment variable, and throws at startup if it is on while native authentication is off. Also
 * declares the read-only snapshot of exams, registrations, results, workflows, users, test centers
 * and rooms that candidate rendering reads from.
 */
using Brilelin.Application;

namespace Brilelin.Infrastructure.Candidate;

public sealed record CandidateMigrationOptions(bool NativeEnabled)
{
    public static CandidateMigrationOptions FromEnvironment(
        bool configuredNativeEnabled,
        bool authenticationNativeEnabled,
        bool sharesLegacySessions)
    {
        // A true configured flag wins outright, so the environment variable can only switch the
        // feature on; an unset or unrecognised value falls back to false.
        var nativeEnabled = configuredNativeEnabled || ParseBoolean(Environment.GetEnvironmentVariable("CANDIDATE_NATIVE_ENABLED"), false);
        if (nativeEnabled && !authenticationNativeEnabled)
            throw new InvalidOperationException("启用原生考生接口前必须同时设置 AUTH_NATIVE_ENABLED=true，以确保 ASP.NET Core 能识别登录会话");
        return new(nativeEnabled);
    }
    /// <summary>
    /// Input is trimmed and lower-cased, so " Yes " reads as true; null, "2" or any other word
    /// returns the fallback.
    /// </summary>
    private static bool ParseBoolean(string? value, bool fallback) => value?.Trim().ToLowerInvariant() switch
    { "true" or "yes" or "on" or "1" => true, "false" or "no" or "off" or "0" => false, _ => fallback };
}

internal sealed record CandidateReadSnapshot(IReadOnlyList<CandidateExam> Exams, IReadOnlyList<CandidateRegistration> Registrations,
    IReadOnlyList<CandidateResult> Results, IReadOnlyList<CandidateResultSummary> ResultSummaries, IReadOnlyList<CandidateWorkflow> Workflows,
    IReadOnlyList<CandidateWorkflowInstance> WorkflowInstances, IReadOnlyList<CandidateWorkflowAction> WorkflowActions,
    IReadOnlyDictionary<string, CandidateUserSummary> Users, IReadOnlyDictionary<string, CandidateTestCenter> TestCenters,
    IReadOnlyDictionary<string, CandidateTestRoom> TestRooms, string OrganizationName);
