namespace Brilelin.Infrastructure.Administration;

internal sealed partial class AdminAdmissionService
{
}
