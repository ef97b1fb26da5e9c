/*
 * Registers the infrastructure services with the dependency injection container and adds a startup
 * readiness check. AddBrilelinInfrastructure first stores the option objects it receives as
 * singletons, then registers the connection factory, cache, authentication, candidate, admin and
 * public-query services. Most repositories and snapshot loaders are scoped, so they share one
 * instance with the scoped services resolved in the same scope. The authentication state store is
 * picked once from the authentication options. EnsureNativeAuthenticationReady runs against the
 * built provider, so any failure creating that store surfaces at startup instead of on first use.
 */
using Brilelin.Application.Administration;
using Brilelin.Application.Authentication;
using Brilelin.Application.Candidate;
using Brilelin.Infrastructure.Administration;
using Brilelin.Application.Public;
using Brilelin.Infrastructure.Caching;
using Brilelin.Infrastructure.Authentication;
using Brilelin.Infrastructure.Candidate;
using Brilelin.Infrastructure.Data;
using Brilelin.Infrastructure.Public;
using Brilelin.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Brilelin.Infrastructure;

/// <summary>
/// Infrastructure 服务装配入口，并显式接管现有 Native 权限状态库初始化。
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// The extension block lets the method be called as an instance member of any IServiceProvider.
    /// </summary>
    extension(IServiceProvider serviceProvider)
    {
        /// <summary>
        /// 在 Native 权限开启时要求启动期显式解析权限状态库，保障迁移前门禁失败关闭。
        /// </summary>
        public void EnsureNativeAuthenticationReady(AuthenticationOptions authenticationOptions)
        {
            // When native authentication is off, the store is not resolved here, so nothing is
            // checked and any construction error stays deferred.
            if (authenticationOptions.NativeEnabled)
            {
                // The result is discarded on purpose: resolving the singleton builds it, so a
                // missing registration or any exception from the store's constructor reaches the
                // caller at startup.
                serviceProvider.GetRequiredService<IAuthenticationStateStore>();
            }
        }
    }

    /// <summary>
    /// The extension block makes the registration method callable directly on an
    /// IServiceCollection.
    /// </summary>
    extension(IServiceCollection services)
    {
        /// <summary>
        /// 注册当前业务逻辑服务，并显式接管现有 Native 权限状态库。
        /// </summary>
        public IServiceCollection AddBrilelinInfrastructure(
            DatabaseOptions databaseOptions,
            DocumentVerificationOptions documentVerificationOptions,
            AuthenticationOptions authenticationOptions,
            CandidateMigrationOptions candidateMigrationOptions,
            AdminMigrationOptions adminMigrationOptions)
        {
            // Registering the passed instance means every consumer receives this exact object, not
            // a fresh one built by the container.
            services.AddSingleton(databaseOptions);
            services.AddSingleton<IRelationalConnectionFactory, RelationalConnectionFactory>();
            services.AddScoped<DatabaseInitializer>();
            services.AddSingleton<IApplicationCache, ApplicationCache>();
            services.AddSingleton(documentVerificationOptions);
            services.AddSingleton<DocumentVerificationCodeService>();
            services.AddSingleton(authenticationOptions);
            services.AddSingleton<PasswordCompatibilityService>();
            services.AddSingleton<TotpCompatibilityService>();
            // The factory ignores the provider and uses the captured options. Because the store is
            // a singleton, the choice runs once: with UsesRedis true every consumer shares one
            // Redis-backed store, otherwise one in-memory store.
            services.AddSingleton<IAuthenticationStateStore>(provider => authenticationOptions.UsesRedis
                ? new RedisAuthenticationStateStore(authenticationOptions)
                : new MemoryAuthenticationStateStore(authenticationOptions));
            // Scoped registration gives one repository per scope, shared with the authentication
            // service resolved in that scope.
            services.AddScoped<AuthenticationRepository>();
            services.AddScoped<IAuthenticationService, AuthenticationService>();
            services.AddSingleton(candidateMigrationOptions);
            services.AddSingleton<RegionCatalog>();
            services.AddScoped<CandidateReadSnapshotLoader>();
            services.AddScoped<CandidateWriteRepository>();
            services.AddScoped<CandidateAdmissionRepository>();
            services.AddScoped<ICandidateService, CandidateService>();
            services.AddSingleton(adminMigrationOptions);
            services.AddScoped<AdminReadSnapshotLoader>();
            services.AddScoped<AdminWriteRepository>();
            services.AddScoped<AdminAccountBatchSnapshotLoader>();
            services.AddScoped<AdminAccountBatchRepository>();
            services.AddScoped<AdminConfigurationRepository>();
            services.AddScoped<AdminNoticeRepository>();
            services.AddScoped<AdminCenterSnapshotLoader>();
            services.AddScoped<AdminCenterRepository>();
            services.AddScoped<AdminOperationalSnapshotLoader>();
            services.AddScoped<AdminWorkflowResultSnapshotLoader>();
            services.AddScoped<AdminWorkflowRepository>();
            services.AddScoped<AdminExamRepository>();
            services.AddScoped<AdminArrangementSnapshotLoader>();
            services.AddScoped<AdminArrangementRepository>();
            services.AddScoped<AdminResultRepository>();
            services.AddScoped<AdminResultStatisticsBackfillService>();
            services.AddScoped<AdminAdmissionRepository>();
            services.AddScoped<IAdminReadService, AdminReadService>();
            services.AddScoped<IAdminOrganizationService, AdminOrganizationService>();
            services.AddScoped<IAdminAccountBatchService, AdminAccountBatchService>();
            services.AddScoped<IAdminConfigurationService, AdminConfigurationService>();
            services.AddScoped<IAdminNoticeService, AdminNoticeService>();
            services.AddScoped<IAdminCenterService, AdminCenterService>();
            services.AddScoped<IAdminOperationalReadService, AdminOperationalReadService>();
            services.AddScoped<IAdminCandidateManagementService, AdminCandidateManagementService>();
            services.AddScoped<IAdminRegistrationManagementService, AdminRegistrationManagementService>();
            services.AddScoped<IAdminWorkflowService, AdminWorkflowService>();
            services.AddScoped<IAdminExamManagementService, AdminExamManagementService>();
            services.AddScoped<IAdminArrangementService, AdminArrangementService>();
            services.AddScoped<IAdminResultService, AdminResultService>();
            services.AddScoped<IAdminAdmissionService, AdminAdmissionService>();
            services.AddScoped<IAdminExcelService, AdminExcelService>();
            services.AddSingleton<NoticeContentFormatter>();
            // FromEnvironment runs immediately, during registration rather than at first
            // resolution, so environment values are read once and that single instance is shared.
            services.AddSingleton<IPublicSiteConfiguration>(PublicSiteConfiguration.FromEnvironment());
            services.AddScoped<IPublicQueryService, PublicQueryService>();
            // Returning the same collection lets callers chain further registrations.
            return services;
        }
    }
}
