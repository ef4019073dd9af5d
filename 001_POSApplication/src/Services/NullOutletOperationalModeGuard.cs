/*
 * Permits every cloud write: the check completes at once for any outlet id and never throws.
 */
using POS.Application.Interfaces.Services;

namespace POS.Application.Services;

public sealed class NullOutletOperationalModeGuard : IOutletOperationalModeGuard
{
  public Task EnsureCloudWriteAllowedAsync(
      int outletId,
      CancellationToken cancellationToken = default) =>
      Task.CompletedTask;
}
