/*
 * Immutable records describe a database maintenance run: its mode, target, dry-run flag, backup
 * path, and per-entity counts of demo seed data.
 */
namespace Brilelin.Infrastructure.Data;

public sealed record DatabaseMaintenanceResult(
    DatabaseMaintenanceMode Mode,
    string Target,
    bool DryRun,
    string BackupPath,
    DemoSeedSummary Summary);

public sealed record DemoSeedSummary(
    int Schools,
    int Users,
    int Candidates,
    int Registrations,
    int Results,
    int AdmissionRecords,
    int FirstRoundPreferences,
    int Operations);
