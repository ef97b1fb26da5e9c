/*
 * Decides which administration features run natively by OR-ing caller-supplied flags with
 * environment variables and checking the dependencies between them before the record is built.
 * FromEnvironment reads each variable on every call and turns its text into a flag through
 * ParseBoolean. Three rules are enforced. Any feature switch requires native reads. Candidate
 * management, registration and payment writes, results and admissions also require operational
 * reads. Every switch requires authenticationNativeEnabled. Only a combination that passes all
 * three checks is returned.
 */
namespace Brilelin.Infrastructure.Administration;

/// <summary>
/// Calling the constructor directly skips the dependency checks in FromEnvironment, so it can
/// produce combinations that FromEnvironment would reject.
/// </summary>
public sealed record AdminMigrationOptions(
    bool NativeReadsEnabled,
    bool NativeOrganizationWritesEnabled = false,
    bool NativeAccountBatchesEnabled = false,
    bool NativeConfigurationEnabled = false,
    bool NativeNoticeManagementEnabled = false,
    bool NativeCentersEnabled = false,
    bool NativeOperationalReadsEnabled = false,
    bool NativeCandidateManagementEnabled = false,
    bool NativeRegistrationPaymentWritesEnabled = false,
    bool NativeWorkflowOperationsEnabled = false,
    bool NativeExamManagementEnabled = false,
    bool NativeArrangementsEnabled = false,
    bool NativeResultsEnabled = false,
    bool NativeAdmissionsEnabled = false)
{
    /// <summary>
    /// A configured value can only turn a switch on. For example, configured false with the
    /// variable set to "on" gives true, but configured true with the variable set to "off" still
    /// gives true.
    /// </summary>
    public static AdminMigrationOptions FromEnvironment(
        bool configuredNativeReadsEnabled,
        bool authenticationNativeEnabled,
        bool sharesLegacySessions,
        bool configuredNativeOrganizationWritesEnabled = false,
        bool configuredNativeAccountBatchesEnabled = false,
        bool configuredNativeConfigurationEnabled = false,
        bool configuredNativeNoticeManagementEnabled = false,
        bool configuredNativeCentersEnabled = false,
        bool configuredNativeOperationalReadsEnabled = false,
        bool configuredNativeCandidateManagementEnabled = false,
        bool configuredNativeRegistrationPaymentWritesEnabled = false,
        bool configuredNativeWorkflowOperationsEnabled = false,
        bool configuredNativeExamManagementEnabled = false,
        bool configuredNativeArrangementsEnabled = false,
        bool configuredNativeResultsEnabled = false,
        bool configuredNativeAdmissionsEnabled = false)
    {
        // An unset variable or unrecognised text falls back to false, so a switch stays off unless
        // something explicitly turns it on.
        var nativeReadsEnabled = configuredNativeReadsEnabled || ParseBoolean(Environment.GetEnvironmentVariable("ADMIN_NATIVE_READS_ENABLED"), false);
        var nativeOrganizationWritesEnabled = configuredNativeOrganizationWritesEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_ORGANIZATION_WRITES_ENABLED"),
            false);
        var nativeAccountBatchesEnabled = configuredNativeAccountBatchesEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_ACCOUNT_BATCHES_ENABLED"),
            false);
        var nativeConfigurationEnabled = configuredNativeConfigurationEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_CONFIGURATION_ENABLED"),
            false);
        // The second variable name is read only when the first is unset. If the first holds
        // unrecognised text such as "maybe", the second is ignored and the result is false.
        var nativeNoticeManagementEnabled = configuredNativeNoticeManagementEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_NOTICE_MANAGEMENT_ENABLED")
            ?? Environment.GetEnvironmentVariable("ADMIN_NATIVE_NOTICE_WRITES_ENABLED"),
            false);
        var nativeCentersEnabled = configuredNativeCentersEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_CENTERS_ENABLED"),
            false);
        var nativeOperationalReadsEnabled = configuredNativeOperationalReadsEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_OPERATIONAL_READS_ENABLED"),
            false);
        var nativeCandidateManagementEnabled = configuredNativeCandidateManagementEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_CANDIDATE_MANAGEMENT_ENABLED"),
            false);
        var nativeRegistrationPaymentWritesEnabled = configuredNativeRegistrationPaymentWritesEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_REGISTRATION_PAYMENT_WRITES_ENABLED"),
            false);
        var nativeWorkflowOperationsEnabled = configuredNativeWorkflowOperationsEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_WORKFLOW_OPERATIONS_ENABLED"),
            false);
        var nativeExamManagementEnabled = configuredNativeExamManagementEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_EXAM_MANAGEMENT_ENABLED"),
            false);
        var nativeArrangementsEnabled = configuredNativeArrangementsEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_ARRANGEMENTS_ENABLED"),
            false);
        var nativeResultsEnabled = configuredNativeResultsEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_RESULTS_ENABLED"),
            false);
        var nativeAdmissionsEnabled = configuredNativeAdmissionsEnabled || ParseBoolean(
            Environment.GetEnvironmentVariable("ADMIN_NATIVE_ADMISSIONS_ENABLED"),
            false);
        // The three checks run in a fixed order and the first failure wins. With results on and
        // both reads switches off, this reads-dependency exception is thrown, not the
        // operational-reads one below.
        if ((nativeOrganizationWritesEnabled || nativeAccountBatchesEnabled || nativeConfigurationEnabled || nativeNoticeManagementEnabled ||
             nativeCentersEnabled || nativeOperationalReadsEnabled || nativeCandidateManagementEnabled ||
             nativeRegistrationPaymentWritesEnabled || nativeWorkflowOperationsEnabled || nativeExamManagementEnabled ||
             nativeArrangementsEnabled || nativeResultsEnabled || nativeAdmissionsEnabled) && !nativeReadsEnabled)
        {
            throw new InvalidOperationException("启用原生组织维护接口前必须同时设置 ADMIN_NATIVE_READS_ENABLED=true");
        }

        // This second tier means results or admissions on with operational reads off throws here,
        // even when native reads is on.
        if ((nativeCandidateManagementEnabled || nativeRegistrationPaymentWritesEnabled ||
             nativeResultsEnabled || nativeAdmissionsEnabled) && !nativeOperationalReadsEnabled)
        {
            throw new InvalidOperationException("启用原生考生、报名或缴费写接口前必须同时设置 ADMIN_NATIVE_OPERATIONAL_READS_ENABLED=true");
        }

        // Native reads is included here, so turning on reads alone without
        // authenticationNativeEnabled still throws.
        if ((nativeReadsEnabled || nativeOrganizationWritesEnabled || nativeAccountBatchesEnabled || nativeConfigurationEnabled ||
             nativeNoticeManagementEnabled ||
             nativeCentersEnabled || nativeOperationalReadsEnabled || nativeCandidateManagementEnabled ||
             nativeRegistrationPaymentWritesEnabled || nativeWorkflowOperationsEnabled || nativeExamManagementEnabled ||
             nativeArrangementsEnabled || nativeResultsEnabled || nativeAdmissionsEnabled) && !authenticationNativeEnabled)
        {
            throw new InvalidOperationException("启用原生管理端接口前必须同时设置 AUTH_NATIVE_ENABLED=true");
        }

        // Arguments follow the constructor's positional order. Every parameter is a bool, so
        // swapping two lines would still compile but would enable the wrong feature.
        return new AdminMigrationOptions(
            nativeReadsEnabled,
            nativeOrganizationWritesEnabled,
            nativeAccountBatchesEnabled,
            nativeConfigurationEnabled,
            nativeNoticeManagementEnabled,
            nativeCentersEnabled,
            nativeOperationalReadsEnabled,
            nativeCandidateManagementEnabled,
            nativeRegistrationPaymentWritesEnabled,
            nativeWorkflowOperationsEnabled,
            nativeExamManagementEnabled,
            nativeArrangementsEnabled,
            nativeResultsEnabled,
            nativeAdmissionsEnabled);
    }

    /// <summary>
    /// Trims the text and lowercases it with the invariant culture, so "  YES " gives true. Null
    /// yields null through the conditional access, which matches no literal and returns fallback,
    /// as do empty text and unlisted values like "2".
    /// </summary>
    private static bool ParseBoolean(string? value, bool fallback)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "on" or "1" => true,
            "false" or "no" or "off" or "0" => false,
            _ => fallback
        };
    }
}
