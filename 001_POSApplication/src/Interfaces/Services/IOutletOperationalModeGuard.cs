/*
 * Declares one outlet-level check before cloud writes; it returns no value.
 */
namespace POS.Application.Interfaces.Services;

public interface IOutletOperationalModeGuard
{
    Task EnsureCloudWriteAllowedAsync(int outletId, CancellationToken cancellationToken = default);
}
