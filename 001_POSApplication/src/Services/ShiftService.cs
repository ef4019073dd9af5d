/*
 * Manages cash shifts per outlet: reading the current shift, enforcing an owned open shift before
 * billing, listing history, and opening and closing shifts with cash reconciliation. Each public
 * path first checks the outlet and the caller's access, then applies the outlet's shift-time
 * policy, using one fixed business time zone for every window and "today" comparison. Open and
 * close write inside a unit-of-work transaction and record an offline operation in the same
 * transaction. During replay, a shift already stored for the source operation is returned instead
 * of being written again. Summaries of open shifts are rebuilt from invoices up to a given
 * instant, while closed shifts report the totals stored when they were closed.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Application.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using POS.Shared.Enums;

namespace POS.Application.Services
{
  public class ShiftService : IShiftService
  {
    /// <summary>
    /// Names the person a new shift is attributed to. OpenedByDelegate is true only when a
    /// supervisor opens the shift for another staff member, which makes BuildOpenShiftNotes add an
    /// emergency note.
    /// </summary>
    private sealed record OpenShiftTarget(int? UserId, int? StaffUserId, string Name, bool OpenedByDelegate);
    /// <summary>
    /// Result of EvaluateShiftPolicy. CanOpenShift is true when the current time is inside the
    /// window or the outlet allows manual open. UsesManualOverride is true only when a window is
    /// configured, the time is outside it, and manual open is allowed; CanOpenShiftForCurrentUser
    /// then limits opening to elevated roles.
    /// </summary>
    private sealed record ShiftPolicyState(string WindowLabel, bool CanOpenShift, string Message, bool IsCloseOverdue, bool IsWithinWindow, bool UsesManualOverride);
    /// <summary>
    /// Resolved once for the process; window checks, stale checks and "opened today" checks all use
    /// this zone rather than the server's local zone.
    /// </summary>
    private static readonly TimeZoneInfo BusinessTimeZone = ResolveBusinessTimeZone();

    private IShiftRepository _repository;
    private ICurrentUserContext _currentUser;
    private IOfflineOperationRecorder _offlineOperationRecorder;
    private IOutletReplayContext _replayContext;
    private IOutletOperationalModeGuard _operationalModeGuard;
    private IUnitOfWork _unitOfWork;

    public ShiftService(
        IShiftRepository repository,
        ICurrentUserContext currentUser,
        IOfflineOperationRecorder offlineOperationRecorder,
        IOutletReplayContext replayContext,
        IOutletOperationalModeGuard operationalModeGuard,
        IUnitOfWork unitOfWork)
    {
      _repository = repository;
      _currentUser = currentUser;
      _offlineOperationRecorder = offlineOperationRecorder;
      _replayContext = replayContext;
      _operationalModeGuard = operationalModeGuard;
      _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Returns the caller's open shift with live totals. When there is none, it returns a pre-open
    /// summary whose suggested opening cash is the last closed shift's counted cash, or the
    /// outlet's default float if there is no closed shift.
    /// </summary>
    public async Task<ShiftSummaryDto> GetCurrentAsync(int outletId, CancellationToken cancellationToken = default)
    {
      var outlet = await ValidateOutletAsync(outletId, cancellationToken);
      var nowUtc = DateTime.UtcNow;
      var policy = EvaluateShiftPolicy(outlet, nowUtc);
      var canOpenCurrentUser = CanOpenShiftForCurrentUser(policy);
      var openShift = await _repository.GetOpenShiftAsync(outletId, _currentUser.UserId, _currentUser.StaffUserId, cancellationToken);
      if (openShift == null)
      {
        var lastClosedShift = await _repository.GetLastClosedShiftAsync(outletId, _currentUser.UserId, _currentUser.StaffUserId, cancellationToken);
        // Only the ten newest outlet shifts are read, then narrowed to those the current user
        // opened, to decide whether a shift was opened today.
        var latestHistory = (await _repository.GetHistoryAsync(outletId, 10, cancellationToken))
            .Where(OwnsShift)
            .ToList();
        var localNow = ToBusinessLocal(nowUtc);
        // Dates are compared in the business zone, not UTC. A shift opened at 20:00 UTC falls at
        // 01:30 the next day in India Standard Time (UTC+5:30), so it counts for that later
        // business day.
        var openedToday = latestHistory.Any(s => ToBusinessLocal(s.OpenedAt).Date == localNow.Date);
        return new ShiftSummaryDto
        {
          OutletId = outlet.Id,
          OutletName = outlet.Name,
          SuggestedOpeningCash = lastClosedShift?.CountedCash ?? outlet.DefaultCashFloat,
          OpenParkedBills = 0,
          ShiftWindowLabel = policy.WindowLabel,
          ShiftPolicyMessage = BuildShiftOpenMessage(policy, canOpenCurrentUser),
          CanOpenCurrentUser = canOpenCurrentUser,
          HasShiftOpenedToday = openedToday,
          ShiftReminderTitle = openedToday ? string.Empty : "No shift opened yet for today",
          ShiftReminderMessage = openedToday ? string.Empty : hasScheduleDescription(outlet, policy.WindowLabel, canOpenCurrentUser)
        };
      }

      // An open shift gets live figures computed up to now rather than stored ones.
      return await BuildSummaryAsync(openShift, nowUtc, cancellationToken);
    }

    /// <summary>
    /// Gate used before billing. The cloud-write guard runs first, then the outlet checks, and the
    /// method throws unless an open shift exists that the current user owns.
    /// </summary>
    public async Task<ShiftSummaryDto> RequireUsableOpenShiftAsync(int outletId, CancellationToken cancellationToken = default)
    {
      await _operationalModeGuard.EnsureCloudWriteAllowedAsync(outletId, cancellationToken);
      await ValidateOutletAsync(outletId, cancellationToken);
      var openShift = await _repository.GetOpenShiftAsync(outletId, _currentUser.UserId, _currentUser.StaffUserId, cancellationToken);
      if (openShift == null)
        throw new BusinessRuleException("Open your shift for this outlet before billing.");

      // A shift returned by the lookup that OwnsShift rejects cannot be used for billing; the
      // message names its opener, or says "another user" when the name is blank.
      if (!CanUseShiftForBilling(openShift))
      {
        var openedByName = string.IsNullOrWhiteSpace(openShift.OpenedByName) ? "another user" : openShift.OpenedByName;
        throw new BusinessRuleException(
            $"This outlet has an open shift under {openedByName}. Open your own shift, or ask Owner Admin/Manager to close or recover that shift.");
      }

      return await BuildSummaryAsync(openShift, DateTime.UtcNow, cancellationToken);
    }

    /// <summary>
    /// Visibility follows three tiers. Super admins and owners see every row. Managers, and holders
    /// of the close-other permission, see only rows passing VisibleToManager. Everyone else sees
    /// only shifts they opened. Filtering runs after the repository has applied take, so fewer than
    /// take rows can come back.
    /// </summary>
    public async Task<List<ShiftSummaryDto>> GetHistoryAsync(int outletId, int take = 50, CancellationToken cancellationToken = default)
    {
      await ValidateOutletAsync(outletId, cancellationToken);
      var history = await _repository.GetHistoryAsync(outletId, take, cancellationToken);
      if (CanSuperviseEmployeeShifts() && !_currentUser.IsSuperAdmin && !IsOwnerAdmin())
      {
        history = history.Where(VisibleToManager).ToList();
      }
      else if (!_currentUser.IsSuperAdmin && !IsOwnerAdmin() && !CanSuperviseEmployeeShifts())
      {
        history = history.Where(OwnsShift).ToList();
      }
      // History rows use stored totals through ToDto; the outlet name is empty when the navigation
      // is not loaded.
      return history.Select(shift => ToDto(shift, shift.Outlet?.Name ?? string.Empty)).ToList();
    }

    /// <summary>
    /// Returns null, rather than throwing, when the shift is missing, its outlet is missing or not
    /// accessible, or a plain user does not own it. Callers therefore cannot tell these cases
    /// apart.
    /// </summary>
    public async Task<ShiftSummaryDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
      var shift = await _repository.GetByIdAsync(id, cancellationToken);
      if (shift == null)
        return null;

      // Falls back to loading the outlet when the navigation property is not loaded.
      var shiftOutlet = shift.Outlet ?? await _repository.GetOutletAsync(shift.OutletId, cancellationToken);
      if (!_currentUser.IsSuperAdmin && (shiftOutlet == null || !CanAccessOutlet(shiftOutlet)))
        return null;

      if (!_currentUser.IsSuperAdmin && !IsOwnerAdmin() && !CanSuperviseEmployeeShifts() && !OwnsShift(shift))
        return null;

      // Open shifts are summarised live up to now; closed shifts return the snapshot stored at
      // close.
      return shift.ClosedAt == null
          ? await BuildSummaryAsync(shift, DateTime.UtcNow, cancellationToken)
          : ToDto(shift, shift.Outlet?.Name ?? string.Empty);
    }

    public async Task<ShiftSummaryDto> OpenAsync(OpenShiftDto request, CancellationToken cancellationToken = default)
    {
      // Replay idempotency: when an offline operation is replayed and a shift already carries that
      // source operation id, that shift is returned and nothing new is written.
      if (_replayContext.IsReplay && _replayContext.OperationId is { } sourceOperationId)
      {
        var existing = await _repository.GetBySourceOperationIdAsync(sourceOperationId, cancellationToken);
        if (existing != null)
          return existing.ClosedAt == null
              ? await BuildSummaryAsync(existing, DateTime.UtcNow, cancellationToken)
              : ToDto(existing, existing.Outlet?.Name ?? string.Empty);
      }

      await _operationalModeGuard.EnsureCloudWriteAllowedAsync(request.OutletId, cancellationToken);

      var outlet = await ValidateOutletAsync(request.OutletId, cancellationToken);
      // The duplicate check looks for an open shift of the person the shift is for, who may not be
      // the caller when a supervisor opens on their behalf.
      var openTarget = await ResolveOpenTargetAsync(request, outlet, cancellationToken);
      var alreadyOpen = await _repository.GetOpenShiftAsync(request.OutletId, openTarget.UserId, openTarget.StaffUserId, cancellationToken);
      if (alreadyOpen != null)
        throw new BusinessRuleException($"{(string.IsNullOrWhiteSpace(alreadyOpen.OpenedByName) ? "another user" : alreadyOpen.OpenedByName)} already has an open shift at this outlet.");

      // Two separate checks. The first blocks opening when the outlet allows neither the current
      // time nor manual open. The second blocks ordinary users when opening needs the manual
      // override.
      var policy = EvaluateShiftPolicy(outlet, DateTime.UtcNow);
      if (!policy.CanOpenShift)
        throw new BusinessRuleException(policy.Message);
      if (!CanOpenShiftForCurrentUser(policy))
        throw new BusinessRuleException(BuildShiftOpenMessage(policy, false));

      // Captured once so that OpenedAt, UpdatedAt, the number's timestamp, the offline operation
      // time and the summary's end time all agree.
      var now = DateTime.UtcNow;
      // During replay the reserved document number is reused. Otherwise the number is "SHIFT-" (6
      // chars) plus a 14-digit timestamp, a dash, and the GUID's 32 hex digits, cut to 31
      // characters, which keeps the first 10 hex digits of the GUID.
      var shift = new ShiftSession
      {
        ClientTenantId = ResolveTenantId(outlet),
        OutletId = outlet.Id,
        OpenedByUserId = openTarget.UserId,
        OpenedByStaffUserId = openTarget.StaffUserId,
        OpenedByName = openTarget.Name,
        ShiftNumber = _replayContext.IsReplay && !string.IsNullOrWhiteSpace(_replayContext.ReservedDocumentNumber)
              ? _replayContext.ReservedDocumentNumber.Trim()
              : $"SHIFT-{now:yyyyMMddHHmmss}-{Guid.NewGuid():N}"[..31],
        SourceOperationId = _replayContext.OperationId,
        OpeningCash = request.OpeningCash,
        Notes = BuildOpenShiftNotes(request.Notes, openTarget),
        OpenedAt = now,
        UpdatedAt = now,
        Status = "Open"
      };

      await _unitOfWork.BeginTransactionAsync(cancellationToken);
      try
      {
        // The first save assigns shift.Id, which the offline payload below needs as LocalShiftId.
        await _repository.AddAsync(shift, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var offlineOperationId = await _offlineOperationRecorder.RecordAsync(
            "Shift",
            "Open",
            shift.ShiftNumber,
            new OutletOfflineShiftOpenOperationDto
            {
              Request = request,
              LocalShiftId = shift.Id,
              LocalShiftNumber = shift.ShiftNumber,
              OccurredAtUtc = now
            },
            cancellationToken);
        // The recorder can return no id; when it does return one, the shift is re-saved pointing
        // at that operation, still inside the same transaction.
        if (offlineOperationId.HasValue)
        {
          shift.SourceOperationId = offlineOperationId;
          _repository.Update(shift);
          await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        await _unitOfWork.CommitTransactionAsync(cancellationToken);
      }
      catch
      {
        // Any failure, including one from the recorder, rolls back both the shift insert and the
        // id update before rethrowing.
        await _unitOfWork.RollbackTransactionAsync(cancellationToken);
        throw;
      }

      return await BuildSummaryAsync(shift, now, cancellationToken);
    }

    /// <summary>
    /// Closes a shift in order: load, cloud-write guard, already-closed check, permission check,
    /// live summary, parked-bill check, snapshot of totals and reconciliation lines, then a
    /// transactional save plus an offline "Close" record.
    /// </summary>
    public async Task<ShiftSummaryDto> CloseAsync(CloseShiftDto request, CancellationToken cancellationToken = default)
    {
      var shift = await _repository.GetByIdAsync(request.ShiftId, cancellationToken)
          ?? throw new BusinessRuleException("Shift not found.");
      await _operationalModeGuard.EnsureCloudWriteAllowedAsync(shift.OutletId, cancellationToken);
      // Closing an already closed shift during replay returns the stored snapshot; outside replay
      // it is an error.
      if (shift.ClosedAt != null)
      {
        if (_replayContext.IsReplay)
          return ToDto(shift, shift.Outlet?.Name ?? string.Empty);

        throw new BusinessRuleException("Shift is already closed.");
      }

      // When the outlet navigation is loaded it is used as is; otherwise ValidateOutletAsync loads
      // it and can throw for an inactive or inaccessible outlet.
      var outlet = shift.Outlet ?? await ValidateOutletAsync(shift.OutletId, cancellationToken);
      if (!await CanCloseShiftAsync(shift, outlet, cancellationToken))
      {
        var openedByName = string.IsNullOrWhiteSpace(shift.OpenedByName) ? "another user" : shift.OpenedByName;
        throw new BusinessRuleException(
            $"You cannot close {openedByName}'s shift. Owner Admin may close any employee shift. A Manager needs the 'Close another employee's shift' permission, access to this outlet, and manager recovery enabled in the outlet shift policy.");
      }

      var now = DateTime.UtcNow;
      // Live totals are computed up to the closing instant, and the close is refused while the
      // opener still has parked bills.
      var summary = await BuildSummaryAsync(shift, now, cancellationToken);
      if (summary.OpenParkedBills > 0)
        throw new BusinessRuleException($"Resolve {summary.OpenParkedBills} parked bill(s) before closing this shift.");

      shift.CountedCash = request.CountedCash;
      shift.ExpectedCash = summary.ExpectedCash;
      // Example: opening cash 1000 and cash sales 2500 give expected cash 3500; a count of 3400
      // stores a variance of -100.
      shift.CashVariance = request.CountedCash - summary.ExpectedCash;
      shift.TotalSales = summary.TotalSales;
      shift.CashSales = summary.CashSales;
      shift.CardSales = summary.CardSales;
      shift.UpiSales = summary.UpiSales;
      shift.CreditSales = summary.CreditSales;
      shift.InvoiceCount = summary.InvoiceCount;
      shift.OpenParkedBills = summary.OpenParkedBills;
      // The trimmed request notes replace the notes set at open, including any emergency note.
      shift.Notes = request.Notes.Trim();

      // Existing lines are cleared and rebuilt from the request. Lines with a blank payment mode
      // are skipped. The counter advances only for kept lines and is used when a line's own order
      // is zero or negative. For example, with three lines where the second is blank and the third
      // has order 0, the third gets DisplayOrder 2.
      shift.ReconciliationLines.Clear();
      var displayOrder = 0;
      foreach (var line in request.ReconciliationLines.Where(line => !string.IsNullOrWhiteSpace(line.PaymentMode)))
      {
        displayOrder++;
        shift.ReconciliationLines.Add(new ShiftReconciliationLine
        {
          ClientTenantId = shift.ClientTenantId,
          OutletId = shift.OutletId,
          PaymentMode = line.PaymentMode.Trim(),
          PaymentLabel = string.IsNullOrWhiteSpace(line.PaymentLabel) ? line.PaymentMode.Trim() : line.PaymentLabel.Trim(),
          SystemAmount = line.SystemAmount,
          ManualAmount = line.ManualAmount,
          Difference = line.Difference,
          Note = line.Note.Trim(),
          DisplayOrder = line.DisplayOrder > 0 ? line.DisplayOrder : displayOrder,
          CreatedAt = now
        });
      }

      // The closer recorded here is the current user, who may differ from the opener when a
      // supervisor closes the shift.
      shift.ClosedAt = now;
      shift.ClosedByUserId = _currentUser.UserId;
      shift.ClosedByStaffUserId = _currentUser.StaffUserId;
      shift.ClosedByName = ResolveCurrentUserName();
      shift.UpdatedAt = now;
      shift.Status = "Closed";

      await _unitOfWork.BeginTransactionAsync(cancellationToken);
      try
      {
        _repository.Update(shift);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await _offlineOperationRecorder.RecordAsync(
            "Shift",
            "Close",
            shift.ShiftNumber,
            new OutletOfflineShiftCloseOperationDto
            {
              Request = request,
              OutletId = shift.OutletId,
              LocalShiftId = shift.Id,
              LocalShiftNumber = shift.ShiftNumber,
              OccurredAtUtc = now
            },
            cancellationToken);
        await _unitOfWork.CommitTransactionAsync(cancellationToken);
      }
      catch
      {
        await _unitOfWork.RollbackTransactionAsync(cancellationToken);
        throw;
      }

      // The result comes from the stored snapshot just written, not from a fresh computation.
      return ToDto(shift, shift.Outlet?.Name ?? string.Empty);
    }

    /// <summary>
    /// Computes live figures for a shift from its invoices between OpenedAt and toUtc, and adds
    /// policy, reminder and permission flags for the current user. Throws when the outlet cannot be
    /// found.
    /// </summary>
    private async Task<ShiftSummaryDto> BuildSummaryAsync(ShiftSession shift, DateTime toUtc, CancellationToken cancellationToken)
    {
      var outlet = shift.Outlet ?? await _repository.GetOutletAsync(shift.OutletId, cancellationToken)
          ?? throw new BusinessRuleException("Selected outlet was not found.");

      var policy = EvaluateShiftPolicy(outlet, toUtc, shift);
      var canOpenCurrentUser = CanOpenShiftForCurrentUser(policy);
      var invoices = await _repository.GetInvoicesAsync(shift.Id, shift.OutletId, shift.OpenedAt, toUtc, cancellationToken);

      // Sums the payments of one method across invoices, negating sales returns. A 500 cash sale
      // and a 200 cash return give 300.
      decimal Sum(PaymentMethod method)
          => invoices.Sum(invoice =>
              (invoice.IsSalesReturn ? -1m : 1m) *
              invoice.Payments.Where(payment => payment.Method == method).Sum(payment => payment.Amount));

      var cashSales = Sum(PaymentMethod.Cash);
      var cardSales = Sum(PaymentMethod.Card);
      var upiSales = Sum(PaymentMethod.Upi);
      var creditSales = Sum(PaymentMethod.Credit);
      // Total sales come from invoice grand totals rather than payments, so they can differ from
      // the sum of the four payment methods.
      var totalSales = invoices.Sum(invoice => (invoice.IsSalesReturn ? -1m : 1m) * invoice.GrandTotal);
      var localToday = ToBusinessLocal(toUtc).Date;
      var localOpened = ToBusinessLocal(shift.OpenedAt).Date;
      // A shift is stale when it is still open and its business-local open date is earlier than
      // the business-local date of toUtc.
      var isStaleOpenShift = shift.ClosedAt == null && localOpened < localToday;
      string reminderTitle = string.Empty;
      string reminderMessage = string.Empty;
      // The stale reminder takes precedence over the overdue reminder; only one is shown.
      if (isStaleOpenShift)
      {
        reminderTitle = "Open shift from previous business day";
        reminderMessage =
           $"Shift {shift.ShiftNumber} was opened on {ToBusinessLocal(shift.OpenedAt):dd MMM yyyy hh:mm tt} and is still open. Close or recover it before starting another session.";
      }
      else if (policy.IsCloseOverdue)
      {
        reminderTitle = "Shift overdue to close";
        reminderMessage = policy.Message;
      }

      // ExpectedCash is opening cash plus cash sales. CashVariance is reported as 0 while
      // CountedCash is 0, which holds before closing. InvoiceCount leaves out sales returns.
      // Parked bills are counted by outlet and opener, not by shift id. HasShiftOpenedToday is
      // always true here, since a shift exists.
      return new ShiftSummaryDto
      {
        Id = shift.Id,
        OutletId = shift.OutletId,
        OutletName = shift.Outlet?.Name ?? string.Empty,
        OpenedByUserId = shift.OpenedByUserId,
        OpenedByStaffUserId = shift.OpenedByStaffUserId,
        OpenedByName = shift.OpenedByName,
        ClosedByUserId = shift.ClosedByUserId,
        ClosedByStaffUserId = shift.ClosedByStaffUserId,
        ClosedByName = shift.ClosedByName,
        ShiftNumber = shift.ShiftNumber,
        OpenedAt = shift.OpenedAt,
        ClosedAt = shift.ClosedAt,
        OpeningCash = shift.OpeningCash,
        SuggestedOpeningCash = shift.OpeningCash,
        CountedCash = shift.CountedCash,
        ExpectedCash = shift.OpeningCash + cashSales,
        CashVariance = shift.CountedCash == 0 ? 0 : shift.CountedCash - (shift.OpeningCash + cashSales),
        TotalSales = totalSales,
        CashSales = cashSales,
        CardSales = cardSales,
        UpiSales = upiSales,
        CreditSales = creditSales,
        InvoiceCount = invoices.Count(x => !x.IsSalesReturn),
        OpenParkedBills = await _repository.GetOpenParkedBillCountAsync(shift.OutletId, shift.OpenedByUserId, shift.OpenedByStaffUserId, cancellationToken),
        Notes = shift.Notes,
        Status = shift.Status,
        IsOwnedByCurrentUser = OwnsShift(shift),
        CanCloseCurrentUser = CanManageShift(shift, outlet),
        ShiftWindowLabel = policy.WindowLabel,
        ShiftPolicyMessage = policy.Message,
        CanOpenCurrentUser = canOpenCurrentUser,
        IsCloseOverdue = policy.IsCloseOverdue,
        IsStaleOpenShift = isStaleOpenShift,
        HasShiftOpenedToday = true,
        ShiftReminderTitle = reminderTitle,
        ShiftReminderMessage = reminderMessage,
        ManagerOverrideAllowed = !OwnsShift(shift)
          && outlet.AllowManagerCloseOtherUsersShift
          && (IsManager() || _currentUser.HasPermission("finance.shift.close_other")),
        ReconciliationLines = shift.ReconciliationLines
          .OrderBy(line => line.DisplayOrder)
          .ThenBy(line => line.Id)
          .Select(ToReconciliationDto)
          .ToList()
      };
    }

    /// <summary>
    /// Checks in order that the outlet exists, that it is active, and, for anyone other than a
    /// super admin, that the caller can access it. Each failure throws a BusinessRuleException.
    /// </summary>
    private async Task<Outlet> ValidateOutletAsync(int outletId, CancellationToken cancellationToken)
    {
      var outlet = await _repository.GetOutletAsync(outletId, cancellationToken)
          ?? throw new BusinessRuleException("Selected outlet was not found.");
      if (!outlet.IsActive)
        throw new BusinessRuleException("Selected outlet is inactive.");
      if (!_currentUser.IsSuperAdmin && !CanAccessOutlet(outlet))
        throw new BusinessRuleException("Selected outlet does not belong to your client account.");
      return outlet;
    }

    /// <summary>
    /// A tenant mismatch rejects access only when the user has a tenant id. Owners may then use any
    /// outlet; other users need the outlet id in their assigned outlet list.
    /// </summary>
    private bool CanAccessOutlet(Outlet outlet)
    {
      if (_currentUser.IsSuperAdmin)
        return true;
      if (_currentUser.ClientTenantId != null && outlet.ClientTenantId != _currentUser.ClientTenantId)
        return false;
      return IsOwnerAdmin() || _currentUser.OutletIds.Contains(outlet.Id);
    }

    /// <summary>
    /// Super admins stamp the outlet's tenant; others stamp their own tenant, falling back to the
    /// outlet's when theirs is null.
    /// </summary>
    private int? ResolveTenantId(Outlet outlet)
        => _currentUser.IsSuperAdmin ? outlet.ClientTenantId : _currentUser.ClientTenantId ?? outlet.ClientTenantId;

    /// <summary>
    /// Builds a summary from stored totals. The window label and message come from the policy at
    /// ClosedAt, or at OpenedAt for an open shift. The open permission and the overdue flag are
    /// evaluated against the current time instead. Without a loaded outlet, the label is "Any time"
    /// and CanOpenCurrentUser is true.
    /// </summary>
    private ShiftSummaryDto ToDto(ShiftSession shift, string outletName)
    {
      var policy = shift.Outlet is null
          ? null
          : EvaluateShiftPolicy(shift.Outlet, shift.ClosedAt ?? shift.OpenedAt, shift);
      return new ShiftSummaryDto
      {
        Id = shift.Id,
        OutletId = shift.OutletId,
        OutletName = outletName,
        OpenedByUserId = shift.OpenedByUserId,
        OpenedByStaffUserId = shift.OpenedByStaffUserId,
        OpenedByName = shift.OpenedByName,
        ClosedByUserId = shift.ClosedByUserId,
        ClosedByStaffUserId = shift.ClosedByStaffUserId,
        ClosedByName = shift.ClosedByName,
        ShiftNumber = shift.ShiftNumber,
        OpenedAt = shift.OpenedAt,
        ClosedAt = shift.ClosedAt,
        OpeningCash = shift.OpeningCash,
        SuggestedOpeningCash = shift.OpeningCash,
        CountedCash = shift.CountedCash,
        ExpectedCash = shift.ExpectedCash,
        CashVariance = shift.CashVariance,
        TotalSales = shift.TotalSales,
        CashSales = shift.CashSales,
        CardSales = shift.CardSales,
        UpiSales = shift.UpiSales,
        CreditSales = shift.CreditSales,
        InvoiceCount = shift.InvoiceCount,
        OpenParkedBills = shift.OpenParkedBills,
        Notes = shift.Notes,
        Status = shift.Status,
        IsOwnedByCurrentUser = OwnsShift(shift),
        CanCloseCurrentUser = CanManageShift(shift, shift.Outlet),
        ShiftWindowLabel = policy?.WindowLabel ?? "Any time",
        ShiftPolicyMessage = policy?.Message ?? string.Empty,
        CanOpenCurrentUser = shift.Outlet == null || CanOpenShiftForCurrentUser(EvaluateShiftPolicy(shift.Outlet, DateTime.UtcNow, shift)),
        IsCloseOverdue = shift.Outlet != null && shift.ClosedAt == null && EvaluateShiftPolicy(shift.Outlet, DateTime.UtcNow, shift).IsCloseOverdue,
        IsStaleOpenShift = shift.ClosedAt == null && ToBusinessLocal(shift.OpenedAt).Date < ToBusinessLocal(DateTime.UtcNow).Date,
        HasShiftOpenedToday = ToBusinessLocal(shift.OpenedAt).Date == ToBusinessLocal(DateTime.UtcNow).Date,
        ShiftReminderTitle = shift.ClosedAt == null && ToBusinessLocal(shift.OpenedAt).Date < ToBusinessLocal(DateTime.UtcNow).Date
          ? "Open shift from previous business day"
          : string.Empty,
        ShiftReminderMessage = shift.ClosedAt == null && ToBusinessLocal(shift.OpenedAt).Date < ToBusinessLocal(DateTime.UtcNow).Date
          ? $"Shift {shift.ShiftNumber} was opened on {ToBusinessLocal(shift.OpenedAt):dd MMM yyyy hh:mm tt} and is still open."
          : string.Empty,
        ManagerOverrideAllowed = !OwnsShift(shift)
          && shift.Outlet?.AllowManagerCloseOtherUsersShift == true
          && (IsManager() || _currentUser.HasPermission("finance.shift.close_other")),
        ReconciliationLines = shift.ReconciliationLines
          .OrderBy(line => line.DisplayOrder)
          .ThenBy(line => line.Id)
          .Select(ToReconciliationDto)
          .ToList()
      };
    }

    /// <summary>
    /// When the user has a staff id, only the staff id is compared; otherwise the user id is. A
    /// user with neither owns nothing.
    /// </summary>
    private bool OwnsShift(ShiftSession shift)
    {
      if (_currentUser.StaffUserId == null && _currentUser.UserId == null)
        return false;

      return _currentUser.StaffUserId != null
          ? shift.OpenedByStaffUserId == _currentUser.StaffUserId
          : shift.OpenedByUserId == _currentUser.UserId;
    }

    private static bool OpenedByStaffUser(ShiftSession shift) => shift.OpenedByStaffUserId != null;

    /// <summary>
    /// Shows a shift only when it has a staff opener whose user id equals its staff id, and the
    /// opener name is not one of the two admin fallback names. Delegated shifts from
    /// ResolveOpenTargetAsync set both ids to the same value, so they pass the id test.
    /// </summary>
    private static bool VisibleToManager(ShiftSession shift)
        => shift.OpenedByStaffUserId != null
          && shift.OpenedByUserId == shift.OpenedByStaffUserId
          && !string.Equals(shift.OpenedByName, "Super Admin", StringComparison.OrdinalIgnoreCase)
          && !string.Equals(shift.OpenedByName, "Owner Admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Synchronous check used for the displayed close flag. Owners of the shift, super admins and
    /// owner admins always pass. Others need the outlet's manager-recovery setting, a staff opener,
    /// and the manager role or close-other permission. CloseAsync decides with CanCloseShiftAsync
    /// instead.
    /// </summary>
    private bool CanManageShift(ShiftSession shift, Outlet? outlet = null)
    {
      if (OwnsShift(shift))
        return true;
      if (_currentUser.IsSuperAdmin || IsOwnerAdmin())
        return true;
      return outlet?.AllowManagerCloseOtherUsersShift == true
          && OpenedByStaffUser(shift)
          && (IsManager() || _currentUser.HasPermission("finance.shift.close_other"));
    }

    /// <summary>
    /// Owner of the shift, super admin and owner admin pass at once. Otherwise every condition must
    /// hold: manager recovery is enabled, the caller can access the outlet, the caller has the
    /// manager role or the close-other permission, the opener is a staff user, and the opener's
    /// role is not protected.
    /// </summary>
    private async Task<bool> CanCloseShiftAsync(ShiftSession shift, Outlet outlet, CancellationToken cancellationToken)
    {
      if (OwnsShift(shift) || _currentUser.IsSuperAdmin || IsOwnerAdmin())
        return true;
      if (!outlet.AllowManagerCloseOtherUsersShift || !CanAccessOutlet(outlet))
        return false;
      if (!IsManager() && !_currentUser.HasPermission("finance.shift.close_other"))
        return false;
      // Shifts without a staff opener cannot be closed through manager recovery.
      if (shift.OpenedByStaffUserId is not int staffUserId)
        return false;

      // A blank or missing role code refuses the close; OWNER, MANAGER and SUPERADMIN openers are
      // protected.
      var targetRoleCode = await _repository.GetStaffRoleCodeAsync(staffUserId, cancellationToken);
      return !string.IsNullOrWhiteSpace(targetRoleCode)
          && CanManagerOpenForRole(targetRoleCode);
    }

    private bool CanUseShiftForBilling(ShiftSession shift)
    {
      return OwnsShift(shift);
    }

    /// <summary>
    /// Policy refusal wins first. Inside the window, or with no window configured, anyone may open;
    /// only a manual override narrows opening to super admin, owner or manager.
    /// </summary>
    private bool CanOpenShiftForCurrentUser(ShiftPolicyState policy)
    {
      if (!policy.CanOpenShift)
        return false;
      if (!policy.UsesManualOverride)
        return true;
      return _currentUser.IsSuperAdmin || IsOwnerAdmin() || IsManager();
    }

    /// <summary>
    /// A missing, non-positive or own staff id means a self-open under the caller's identity. Any
    /// other id is an open on behalf of another employee and requires an elevated role.
    /// </summary>
    private async Task<OpenShiftTarget> ResolveOpenTargetAsync(OpenShiftDto request, Outlet outlet, CancellationToken cancellationToken)
    {
      if (request.OpenForStaffUserId == null || request.OpenForStaffUserId <= 0 || request.OpenForStaffUserId == _currentUser.StaffUserId)
        return new OpenShiftTarget(_currentUser.UserId, _currentUser.StaffUserId, ResolveOpenedByName(), false);

      if (!_currentUser.IsSuperAdmin && !IsOwnerAdmin() && !IsManager())
        throw new BusinessRuleException("Only Super Admin, Owner Admin, or Manager can open a shift for another employee.");

      // The repository returns null for an employee who cannot take this outlet's shift, which is
      // reported as inactive or without access.
      var target = await _repository.GetStaffOpenTargetAsync(outlet.Id, request.OpenForStaffUserId.Value, cancellationToken)
          ?? throw new BusinessRuleException("Selected employee is inactive or does not have access to this outlet.");
      // Super admins and owners may open for any role; managers are limited to roles that
      // CanManagerOpenForRole allows.
      if (IsManager() && !_currentUser.IsSuperAdmin && !IsOwnerAdmin() && !CanManagerOpenForRole(target.RoleCode))
        throw new BusinessRuleException("Managers can open emergency shifts only for cashier, kitchen, delivery, or inventory staff.");

      // Both the user id and the staff id are set to the target's id, which is what
      // VisibleToManager later matches.
      return new OpenShiftTarget(target.Id, target.Id, target.FullName, true);
    }

    /// <summary>
    /// Role codes are compared case-insensitively; every role other than these three counts as
    /// manageable.
    /// </summary>
    private static bool CanManagerOpenForRole(string roleCode)
        => !string.Equals(roleCode, "OWNER", StringComparison.OrdinalIgnoreCase)
          && !string.Equals(roleCode, "MANAGER", StringComparison.OrdinalIgnoreCase)
          && !string.Equals(roleCode, "SUPERADMIN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Self-opened shifts keep the trimmed notes. Delegated opens append an emergency note naming
    /// both people and the business-local time, on a new line when notes exist.
    /// </summary>
    private string BuildOpenShiftNotes(string notes, OpenShiftTarget target)
    {
      var trimmed = notes.Trim();
      if (!target.OpenedByDelegate)
        return trimmed;

      var emergencyNote = $"Emergency shift opened for {target.Name} by {ResolveCurrentUserName()} at {ToBusinessLocal(DateTime.UtcNow):dd MMM yyyy hh:mm tt}.";
      return string.IsNullOrWhiteSpace(trimmed)
          ? emergencyNote
          : $"{trimmed}{Environment.NewLine}{emergencyNote}";
    }

    /// <summary>
    /// Replaces the policy message only when an override is needed and the current user may not use
    /// it.
    /// </summary>
    private string BuildShiftOpenMessage(ShiftPolicyState policy, bool canOpenCurrentUser)
    {
      if (canOpenCurrentUser || !policy.UsesManualOverride)
        return policy.Message;

      return $"Outside the scheduled shift window ({policy.WindowLabel}). Manual open is allowed only for Super Admin, Owner Admin, or Manager.";
    }

    /// <summary>
    /// Display name first. Without one, super admins are "Super Admin", users with no positive
    /// staff id are "Owner Admin", and everyone else is "Staff User".
    /// </summary>
    private string ResolveCurrentUserName()
    {
      if (!string.IsNullOrWhiteSpace(_currentUser.DisplayName))
        return _currentUser.DisplayName;
      return _currentUser.IsSuperAdmin
          ? "Super Admin"
          : _currentUser.StaffUserId is not > 0
              ? "Owner Admin"
              : "Staff User";
    }

    private string ResolveOpenedByName()
        => ResolveCurrentUserName();

    private bool IsOwnerAdmin()
        => string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase);

    private bool IsManager()
        => string.Equals(_currentUser.RoleCode, "MANAGER", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Supervisors are managers or holders of the close-other permission; this decides the history
    /// tier.
    /// </summary>
    private bool CanSuperviseEmployeeShifts()
        => IsManager() || _currentUser.HasPermission("finance.shift.close_other");

    /// <summary>
    /// Converts the instant to business-local time and tests it against the outlet's window. For
    /// example, with a window of 09:00-17:00 at 18:00 local time and manual open allowed,
    /// CanOpenShift and UsesManualOverride are both true; without manual open, CanOpenShift is
    /// false. Passing an open activeShift switches the message to overdue or on-time text.
    /// </summary>
    private static ShiftPolicyState EvaluateShiftPolicy(Outlet outlet, DateTime utcNow, ShiftSession? activeShift = null)
    {
      var localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), BusinessTimeZone);
      // The non-short-circuit & runs both parses, so both out values are assigned. The window
      // counts as configured only when both times parse; otherwise the label is "Any time" and no
      // time limit applies.
      var hasConfiguredWindow = TryParseTime(outlet.ShiftStartTime, out var startTime) & TryParseTime(outlet.ShiftEndTime, out var endTime);
      var windowLabel = hasConfiguredWindow
          ? $"{FormatLocalTime(startTime)} - {FormatLocalTime(endTime)}"
          : "Any time";

      var currentAllowedByWindow = true;
      if (hasConfiguredWindow)
        currentAllowedByWindow = IsWithinWindow(localNow.TimeOfDay, startTime, endTime, outlet.AllowOvernightShift);

      var canOpenShift = currentAllowedByWindow || outlet.AllowManualShiftOpen;
      var usesManualOverride = hasConfiguredWindow && !currentAllowedByWindow && outlet.AllowManualShiftOpen;
      // Negative grace minutes are shown and applied as 0.
      var message = hasConfiguredWindow
          ? $"Shift window: {windowLabel} (grace {Math.Max(outlet.ShiftGraceMinutes, 0)} min)."
          : "No shift timing is configured for this outlet. Manual open is allowed.";

      var isCloseOverdue = false;
      if (hasConfiguredWindow)
      {
        if (!canOpenShift)
        {
          message = $"This outlet allows shift opening only during {windowLabel}. Ask Owner Admin to allow manual open or change shift timing.";
        }
        else if (usesManualOverride)
        {
          message = $"Outside the scheduled shift window ({windowLabel}). Manual open override is available for Super Admin, Owner Admin, or Manager.";
        }

        // For an open shift, this message replaces any earlier open-related message.
        if (activeShift != null && activeShift.ClosedAt == null)
        {
          var openedLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(activeShift.OpenedAt, DateTimeKind.Utc), BusinessTimeZone);
          var expectedClose = BuildExpectedCloseDate(openedLocal, startTime, endTime, outlet.AllowOvernightShift);
          // Example: a 09:00-17:00 window with 15 minutes grace and a shift opened at 10:00
          // becomes overdue after 17:15 the same day.
          if (localNow > expectedClose.AddMinutes(Math.Max(outlet.ShiftGraceMinutes, 0)))
          {
            isCloseOverdue = true;
            message = $"This shift is overdue to close. Scheduled window was {windowLabel} with {Math.Max(outlet.ShiftGraceMinutes, 0)} minute grace.";
          }
          else
          {
            message = $"Current shift follows {windowLabel}. Close it on time to avoid stale day-end sessions.";
          }
        }
      }

      return new ShiftPolicyState(windowLabel, canOpenShift, message, isCloseOverdue, currentAllowedByWindow, usesManualOverride);
    }

    private static DateTime BuildExpectedCloseDate(DateTime openedLocal, TimeSpan startTime, TimeSpan endTime, bool allowOvernightShift)
    {
      var shiftDate = openedLocal.Date;
      // An overnight window closes on the day after the shift opened, unless it was opened after
      // midnight before the end time. Opened 22:15 on the 3rd with a 22:00-06:00 window gives a
      // close time of 06:00 on the 4th.
      if (allowOvernightShift && endTime <= startTime)
      {
        return openedLocal.TimeOfDay <= endTime
            ? shiftDate.Add(endTime)
            : shiftDate.AddDays(1).Add(endTime);
      }

      // In a same-day window, a shift opened after the end time, which needs the manual override,
      // is due at the next day's end time. Opened at 18:30 with 09:00-17:00, it is due at 17:00
      // the next day.
      if (openedLocal.TimeOfDay > endTime)
      {
        return shiftDate.AddDays(1).Add(endTime);
      }

      return shiftDate.Add(endTime);
    }

    /// <summary>
    /// Both ends are inclusive. With overnight 22:00-06:00, both 23:00 and 05:00 are inside and
    /// 12:00 is not. When end is not after start and overnight is off, no time of day passes.
    /// </summary>
    private static bool IsWithinWindow(TimeSpan current, TimeSpan start, TimeSpan end, bool allowOvernightShift)
    {
      if (allowOvernightShift && end <= start)
        return current >= start || current <= end;

      return current >= start && current <= end;
    }

    /// <summary>
    /// Parses the outlet's stored hours and minutes with invariant culture; a null value simply
    /// fails.
    /// </summary>
    private static bool TryParseTime(string? value, out TimeSpan time)
    {
      return TimeSpan.TryParseExact(value, "hh\\:mm", System.Globalization.CultureInfo.InvariantCulture, out time);
    }

    /// <summary>
    /// DateTime.Today only carries the time for formatting in 12-hour form, so 22:00 becomes "10:00
    /// PM".
    /// </summary>
    private static string FormatLocalTime(TimeSpan time)
    {
      return DateTime.Today.Add(time).ToString("hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SpecifyKind makes every value, including those read back with an unspecified kind, be
    /// treated as UTC before conversion.
    /// </summary>
    private static DateTime ToBusinessLocal(DateTime utcDateTime)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc), BusinessTimeZone);

    /// <summary>
    /// Checks only that both times are non-blank, not that they parse. The flag passed in at the
    /// call site is whether the current user may open a shift.
    /// </summary>
    private static string hasScheduleDescription(Outlet outlet, string windowLabel, bool canOpenShift)
    {
      if (!string.IsNullOrWhiteSpace(outlet.ShiftStartTime) && !string.IsNullOrWhiteSpace(outlet.ShiftEndTime))
      {
        return canOpenShift
            ? $"No shift has been opened yet for today. Planned window is {windowLabel}."
            : $"No shift has been opened yet for today. Planned window is {windowLabel}, and manual open is currently blocked.";
      }

      return "No shift timing is configured yet. The first cashier should open the day shift before billing begins.";
    }

    /// <summary>
    /// Tries the Windows zone id and falls back to the IANA id where the first is not found.
    /// </summary>
    private static TimeZoneInfo ResolveBusinessTimeZone()
    {
      try
      {
        return TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
      }
      catch
      {
        return TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata");
      }
    }

    /// <summary>
    /// A blank label falls back to the payment mode, the same rule CloseAsync applies when storing
    /// lines.
    /// </summary>
    private static ShiftReconciliationLineDto ToReconciliationDto(ShiftReconciliationLine line)
        => new()
        {
          PaymentMode = line.PaymentMode,
          PaymentLabel = string.IsNullOrWhiteSpace(line.PaymentLabel) ? line.PaymentMode : line.PaymentLabel,
          SystemAmount = line.SystemAmount,
          ManualAmount = line.ManualAmount,
          Difference = line.Difference,
          Note = line.Note,
          DisplayOrder = line.DisplayOrder
        };
  }
}
