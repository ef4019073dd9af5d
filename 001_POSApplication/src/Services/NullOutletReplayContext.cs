/*
 * Describes a normal, non-replayed operation: not a replay, no operation id, and an empty reserved
 * number.
 */
using POS.Application.Interfaces.Services;

namespace POS.Application.Services;

public sealed class NullOutletReplayContext : IOutletReplayContext
{
  public bool IsReplay => false;
  public Guid? OperationId => null;
  public string ReservedDocumentNumber => string.Empty;
}
