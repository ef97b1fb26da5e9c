/*
 * Names the three database maintenance modes: Init, Reset and Seed.
 */
namespace Brilelin.Infrastructure.Data;

public enum DatabaseMaintenanceMode
{
    Init,
    Reset,
    Seed
}
