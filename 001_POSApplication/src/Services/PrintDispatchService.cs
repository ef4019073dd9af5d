/*
 * Turns print requests into stored print jobs. It picks the best matching print route, decides
 * between a browser print and a bridge queue, and checks whether a live print bridge reports the
 * target printer. DispatchAsync validates the request, calls ResolveRouteAsync, and for
 * non-browser routes calls GetRouteBridgeStatusAsync. Every path that passes validation ends in
 * CreateResultAsync, which builds an idempotency key and stores the job through the print job
 * repository. The other public methods trim, default or clamp their input before handing it to the
 * repository, which bridges use to poll, claim and report jobs, send heartbeats and purge old
 * jobs.
 */
using System.Security.Cryptography;
using System.Text;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class PrintDispatchService : IPrintDispatchService
{
    /// <summary>
    /// Supplies the configured print routes that ResolveRouteAsync filters and ranks.
    /// </summary>
    private readonly IOwnerAdminService _ownerAdminService;
    /// <summary>
    /// Stores jobs, bridge heartbeats and retention settings, and reports which bridges are online.
    /// </summary>
    private readonly IPrintJobRepository _printJobRepository;

    public PrintDispatchService(IOwnerAdminService ownerAdminService, IPrintJobRepository printJobRepository)
    {
        _ownerAdminService = ownerAdminService;
        _printJobRepository = printJobRepository;
    }

    /// <summary>
    /// There are three outcomes. With no matching route, the job falls back to the browser with
    /// target "Browser" and one copy. A route whose trimmed ConnectionType is "Browser", in any
    /// case, gives a browser preview aimed at the route's printer name. Any other route is queued
    /// to its address or printer name. A queued job is stored and accepted even when no live bridge
    /// reports the target; only the message, IsBridgeOnline and the bridge status text change.
    /// </summary>
    public async Task<PrintJobResultDto> DispatchAsync(PrintJobRequestDto request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.PrintType)) throw new BusinessRuleException("Print type is required.");
        if (string.IsNullOrWhiteSpace(request.HtmlContent) && string.IsNullOrWhiteSpace(request.TextContent))
            throw new BusinessRuleException("Print content is required.");

        var route = await ResolveRouteAsync(request, cancellationToken);
        if (route is null)
            return await CreateResultAsync(request, route: null, requiresBrowserPrint: true, status: "Browser Fallback", message: "No print route is configured. Browser print preview will be used.", dispatchTarget: "Browser", copies: 1, cancellationToken);

        if (route.ConnectionType.Trim().Equals("Browser", StringComparison.OrdinalIgnoreCase))
            return await CreateResultAsync(request, route, requiresBrowserPrint: true, status: "Browser Preview", message: $"{request.PrintType} will open in browser print preview using route {route.RouteName}.", dispatchTarget: route.PrinterName, copies: route.Copies, cancellationToken);

        // Address takes precedence over PrinterName. With a blank Address and PrinterName
        // "Kitchen", the target is "Kitchen", and the bridge lookup and the stored job both use
        // that same string.
        var dispatchTarget = string.IsNullOrWhiteSpace(route.Address) ? route.PrinterName : route.Address;
        var bridgeStatus = await GetRouteBridgeStatusAsync(request.OutletId, dispatchTarget, cancellationToken);
        var hasLiveBridge = bridgeStatus is not null && bridgeStatus.IsOnline;
        var message = hasLiveBridge
            ? $"{request.PrintType} queued for {dispatchTarget}. {bridgeStatus!.BridgeName} is online."
            : $"{request.PrintType} queued for {dispatchTarget}, but no online ZippiBill Print Bridge is currently reporting this printer. Start the bridge on the printer PC.";

        return await CreateResultAsync(
            request,
            route,
            requiresBrowserPrint: false,
            status: "Queued",
            message: message,
            dispatchTarget: dispatchTarget,
            copies: route.Copies,
            cancellationToken,
            isBridgeOnline: hasLiveBridge,
            bridgeStatusMessage: hasLiveBridge ? $"{bridgeStatus!.BridgeName} online, last seen {BridgeAgeLabel(bridgeStatus.LastSeenAgeSeconds)} ago." : $"No live bridge found for {dispatchTarget}.");
    }

    /// <summary>
    /// Take is clamped to 1..100, so 0 becomes 1 and 500 becomes 100.
    /// </summary>
    public Task<List<PrintJobDto>> GetPendingAsync(int? outletId = null, int take = 25, CancellationToken cancellationToken = default)
        => _printJobRepository.GetPendingAsync(outletId, Math.Clamp(take, 1, 100), cancellationToken);

    /// <summary>
    /// The request object is changed in place: a blank bridge name becomes the name of the machine
    /// running this service before the repository sees it.
    /// </summary>
    public Task<PrintJobDto> ClaimAsync(int id, PrintJobClaimRequestDto request, CancellationToken cancellationToken = default)
    {
        if (id <= 0) throw new BusinessRuleException("Print job is required.");
        request.BridgeName = string.IsNullOrWhiteSpace(request.BridgeName) ? Environment.MachineName : request.BridgeName.Trim();
        return _printJobRepository.ClaimAsync(id, request, cancellationToken);
    }

    /// <summary>
    /// Take is clamped to 10..300, so asking for 5 still allows up to 10 rows.
    /// </summary>
    public Task<List<PrintJobDto>> GetRecentAsync(int? outletId = null, string status = "", int take = 100, CancellationToken cancellationToken = default)
        => _printJobRepository.GetRecentAsync(outletId, status.Trim(), Math.Clamp(take, 10, 300), cancellationToken);

    public Task<PrintJobRetentionSettingsDto> GetRetentionSettingsAsync(int? outletId = null, CancellationToken cancellationToken = default)
        => _printJobRepository.GetRetentionSettingsAsync(outletId, cancellationToken);

    public Task<List<PrintBridgeStatusDto>> GetBridgeStatusesAsync(int? outletId = null, CancellationToken cancellationToken = default)
        => _printJobRepository.GetBridgeStatusesAsync(outletId, cancellationToken);

    /// <summary>
    /// Missing bridge and machine names default to this host's machine name, and the poll interval
    /// is clamped to 2..300 seconds. The printer lists are trimmed, de-duplicated
    /// case-insensitively and sorted. These stored lists are what BridgeCanHandleTarget later
    /// matches against.
    /// </summary>
    public Task<PrintBridgeStatusDto> SaveBridgeHeartbeatAsync(PrintBridgeHeartbeatDto request, CancellationToken cancellationToken = default)
    {
        request.BridgeName = string.IsNullOrWhiteSpace(request.BridgeName) ? Environment.MachineName : request.BridgeName.Trim();
        request.MachineName = string.IsNullOrWhiteSpace(request.MachineName) ? Environment.MachineName : request.MachineName.Trim();
        request.PollSeconds = Math.Clamp(request.PollSeconds, 2, 300);
        request.LocalPrinters = NormalizeTargets(request.LocalPrinters);
        request.AllowedTargets = NormalizeTargets(request.AllowedTargets);
        request.DefaultPrinterName = request.DefaultPrinterName.Trim();
        request.ApiBaseUrl = request.ApiBaseUrl.Trim();
        request.Message = request.Message.Trim();
        return _printJobRepository.SaveBridgeHeartbeatAsync(request, cancellationToken);
    }

    public Task<PrintBridgeStatusDto> StopBridgeAsync(string bridgeName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(bridgeName)) throw new BusinessRuleException("Print bridge name is required.");
        return _printJobRepository.StopBridgeAsync(bridgeName.Trim(), cancellationToken);
    }

    /// <summary>
    /// Uses the same ranges as SaveRetentionSettingsAsync: printed jobs are kept 1..720 hours,
    /// failed jobs 1..90 days, and at most 1..50000 rows. A manual purge therefore can't go beyond
    /// the bounds that saved settings allow.
    /// </summary>
    public Task<int> PurgeAsync(int? outletId = null, int printedRetentionHours = 24, int failedRetentionDays = 7, int maxRows = 5000, CancellationToken cancellationToken = default)
        => _printJobRepository.PurgeAsync(
            outletId,
            Math.Clamp(printedRetentionHours, 1, 720),
            Math.Clamp(failedRetentionDays, 1, 90),
            Math.Clamp(maxRows, 1, 50000),
            cancellationToken);

    public Task<PrintJobRetentionSettingsDto> SaveRetentionSettingsAsync(PrintJobRetentionSettingsDto settings, CancellationToken cancellationToken = default)
    {
        settings.PrintedRetentionHours = Math.Clamp(settings.PrintedRetentionHours, 1, 720);
        settings.FailedRetentionDays = Math.Clamp(settings.FailedRetentionDays, 1, 90);
        settings.MaxRows = Math.Clamp(settings.MaxRows, 1, 50000);
        return _printJobRepository.SaveRetentionSettingsAsync(settings, cancellationToken);
    }

    /// <summary>
    /// Only a positive id and a non-blank status are checked here; the status text itself is passed
    /// through unchanged.
    /// </summary>
    public Task<PrintJobDto> UpdateStatusAsync(int id, PrintJobStatusUpdateDto request, CancellationToken cancellationToken = default)
    {
        if (id <= 0) throw new BusinessRuleException("Print job is required.");
        if (string.IsNullOrWhiteSpace(request.Status)) throw new BusinessRuleException("Print status is required.");
        return _printJobRepository.UpdateStatusAsync(id, request, cancellationToken);
    }

    /// <summary>
    /// Keeps only active routes of the same print type whose service mode, counter and categories
    /// accept the request. It then ranks routes for the exact requested outlet first, then
    /// outlet-specific routes before global ones with a null outlet, then by specificity, default
    /// flag and name. For example, a category-overlap route (score 8) beats a counter-only route
    /// (score 4) at the same outlet. It returns null when nothing passes, which DispatchAsync turns
    /// into the browser fallback.
    /// </summary>
    private async Task<PrintRouteDto?> ResolveRouteAsync(PrintJobRequestDto request, CancellationToken cancellationToken)
    {
        var routes = await _ownerAdminService.GetPrintRoutesAsync(request.OutletId, cancellationToken);
        // Built once so each route's category filter and score use set lookups.
        var requestedCategories = request.CategoryIds.ToHashSet();
        return routes
            .Where(route => route.IsActive)
            .Where(route => route.PrintType.Equals(request.PrintType.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(route => RouteServiceModeMatches(route.ServiceMode, request.ServiceMode))
            .Where(route => RouteCounterMatches(route.CounterName, request.CounterName))
            .Where(route => RouteCategoriesMatch(route.CategoryIdsCsv, requestedCategories))
            .OrderByDescending(route => request.OutletId.HasValue && route.OutletId == request.OutletId)
            .ThenBy(route => route.OutletId is null ? 1 : 0)
            .ThenByDescending(route => SpecificityScore(route, requestedCategories))
            .ThenByDescending(route => route.IsDefault)
            .ThenBy(route => route.RouteName)
            .FirstOrDefault();
    }

    /// <summary>
    /// A route mode that is blank or "All" accepts any request, even one with no service mode. A
    /// specific mode accepts only a request mode that equals it after trimming, ignoring case.
    /// </summary>
    private static bool RouteServiceModeMatches(string routeServiceMode, string requestServiceMode)
        => string.IsNullOrWhiteSpace(routeServiceMode)
           || routeServiceMode.Equals("All", StringComparison.OrdinalIgnoreCase)
           || (!string.IsNullOrWhiteSpace(requestServiceMode) && routeServiceMode.Equals(requestServiceMode.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Same rule as service mode: a blank or "All" counter is a wildcard, and otherwise the request
    /// counter must match after trimming, ignoring case.
    /// </summary>
    private static bool RouteCounterMatches(string routeCounter, string requestCounter)
        => string.IsNullOrWhiteSpace(routeCounter)
           || routeCounter.Equals("All", StringComparison.OrdinalIgnoreCase)
           || (!string.IsNullOrWhiteSpace(requestCounter) && routeCounter.Equals(requestCounter.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches when the route lists no valid ids, when the request has no categories, or when at
    /// least one id is shared. A request without categories can therefore match a category-specific
    /// route.
    /// </summary>
    private static bool RouteCategoriesMatch(string routeCategoryIdsCsv, HashSet<int> requestCategoryIds)
    {
        var routeCategoryIds = SplitIds(routeCategoryIdsCsv).ToHashSet();
        return routeCategoryIds.Count == 0 || requestCategoryIds.Count == 0 || routeCategoryIds.Overlaps(requestCategoryIds);
    }

    /// <summary>
    /// The weights are powers of two, so a category overlap alone (8) outranks counter plus mode
    /// plus station (4+2+1=7). Category points need an actual shared id, so with an empty request
    /// set a category route gets none. StationName is not a filter; it only breaks ties.
    /// </summary>
    private static int SpecificityScore(PrintRouteDto route, HashSet<int> requestCategoryIds)
    {
        var score = 0;
        if (!string.IsNullOrWhiteSpace(route.CategoryIdsCsv) &&
            SplitIds(route.CategoryIdsCsv).Any(requestCategoryIds.Contains))
            score += 8;
        if (!string.IsNullOrWhiteSpace(route.CounterName) && !route.CounterName.Equals("All", StringComparison.OrdinalIgnoreCase)) score += 4;
        if (!string.IsNullOrWhiteSpace(route.ServiceMode) && !route.ServiceMode.Equals("All", StringComparison.OrdinalIgnoreCase)) score += 2;
        if (!string.IsNullOrWhiteSpace(route.StationName)) score += 1;
        return score;
    }

    /// <summary>
    /// Entries that are not positive integers are dropped: "3, x, -2,,5" yields 3 and 5.
    /// </summary>
    private static IEnumerable<int> SplitIds(string? csv)
        => string.IsNullOrWhiteSpace(csv)
            ? Enumerable.Empty<int>()
            : csv
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(value => int.TryParse(value, out var id) ? id : 0)
                .Where(id => id > 0);

    /// <summary>
    /// Stores the job and builds the caller's result. Copies are clamped to 1..10. Without a route,
    /// layout defaults to Thermal80, Standard, density 3, font scale 100, 32 characters and safe
    /// width 0. Route values are clamped to the same ranges as those defaults. Status, message,
    /// target and copies are read back from the stored job. IsAccepted is always true, and
    /// isBridgeOnline defaults to true, so both browser paths report an online bridge.
    /// </summary>
    private async Task<PrintJobResultDto> CreateResultAsync(
        PrintJobRequestDto request,
        PrintRouteDto? route,
        bool requiresBrowserPrint,
        string status,
        string message,
        string dispatchTarget,
        int copies,
        CancellationToken cancellationToken,
        bool isBridgeOnline = true,
        string bridgeStatusMessage = "")
    {
        var idempotencyKey = BuildIdempotencyKey(request, dispatchTarget);
        var job = await _printJobRepository.CreateAsync(new PrintJobDto
        {
            OutletId = request.OutletId,
            PrintRouteId = route?.Id,
            PrintType = request.PrintType.Trim(),
            Title = request.Title.Trim(),
            HtmlContent = request.HtmlContent,
            TextContent = request.TextContent,
            ReferenceNumber = request.ReferenceNumber.Trim(),
            TableCode = request.TableCode.Trim(),
            Token = request.Token.Trim(),
            IdempotencyKey = idempotencyKey,
            Status = status,
            Message = message,
            DispatchTarget = dispatchTarget,
            Copies = Math.Clamp(copies, 1, 10)
            ,
            PaperProfile = route?.PaperProfile ?? "Thermal80",
            PrintTemplate = route?.PrintTemplate ?? "Standard",
            PrintDensity = Math.Clamp(route?.PrintDensity ?? 3, 1, 5),
            FontScale = Math.Clamp(route?.FontScale ?? 100, 85, 130),
            LineWidthChars = Math.Clamp(route?.LineWidthChars ?? 32, 24, 48),
            SafeWidthMm = Math.Clamp(route?.SafeWidthMm ?? 0, 0, 120)
        }, cancellationToken);

        return new PrintJobResultDto
        {
            PrintJobId = job.Id,
            IsAccepted = true,
            RequiresBrowserPrint = requiresBrowserPrint,
            IsBridgeOnline = isBridgeOnline,
            Status = job.Status,
            Message = job.Message,
            BridgeStatusMessage = bridgeStatusMessage,
            DispatchTarget = job.DispatchTarget,
            Copies = job.Copies,
            QueuedAt = job.CreatedAt,
            Route = route
        };
    }

    /// <summary>
    /// A key from the caller wins after trimming. Otherwise it hashes outlet, print type,
    /// reference, table, token, target, text and HTML, joined by newlines. The same content sent to
    /// the same target gives the same key, while a changed target or one changed character gives a
    /// new one. Title, copies and categories don't affect the key.
    /// </summary>
    private static string BuildIdempotencyKey(PrintJobRequestDto request, string dispatchTarget)
    {
        if (!string.IsNullOrWhiteSpace(request.IdempotencyKey))
            return request.IdempotencyKey.Trim();

        var raw = string.Join(
            '\n',
            request.OutletId?.ToString() ?? "",
            request.PrintType.Trim(),
            request.ReferenceNumber.Trim(),
            request.TableCode.Trim(),
            request.Token.Trim(),
            dispatchTarget.Trim(),
            request.TextContent,
            request.HtmlContent);

        // SHA-256 gives 64 uppercase hex characters; keeping 48 plus the prefix makes a
        // 54-character key.
        return "print:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 48);
    }

    /// <summary>
    /// Keeps online bridges that accept the target, preferring one for the same outlet and then the
    /// most recently seen, meaning the smallest age in seconds. Returns null when none qualify.
    /// </summary>
    private async Task<PrintBridgeStatusDto?> GetRouteBridgeStatusAsync(int? outletId, string dispatchTarget, CancellationToken cancellationToken)
    {
        var bridges = await _printJobRepository.GetBridgeStatusesAsync(outletId, cancellationToken);
        return bridges
            .Where(status => status.IsOnline)
            .Where(status => BridgeCanHandleTarget(status, dispatchTarget))
            .OrderBy(status => status.OutletId == outletId ? 0 : 1)
            .ThenBy(status => status.LastSeenAgeSeconds)
            .FirstOrDefault();
    }

    /// <summary>
    /// If a bridge lists any non-blank allowed targets, only those count, even when the printer
    /// also appears among its local printers. Otherwise its local printers or default printer name
    /// are checked. A blank target never matches.
    /// </summary>
    private static bool BridgeCanHandleTarget(PrintBridgeStatusDto status, string dispatchTarget)
    {
        if (string.IsNullOrWhiteSpace(dispatchTarget)) return false;

        var target = dispatchTarget.Trim();
        var allowedTargets = status.AllowedTargets.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        if (allowedTargets.Count > 0)
            return allowedTargets.Any(value => TargetEquals(value, target));

        return status.LocalPrinters.Any(value => TargetEquals(value, target))
               || TargetEquals(status.DefaultPrinterName, target);
    }

    private static bool TargetEquals(string left, string right)
        => left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null list becomes empty. " Kitchen ", "kitchen" and "" collapse to the single entry
    /// "Kitchen", because the first spelling seen is kept.
    /// </summary>
    private static List<string> NormalizeTargets(IEnumerable<string>? values)
        => (values ?? Enumerable.Empty<string>())
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .ToList();

    /// <summary>
    /// Integer division truncates: 59 gives "59s", 125 gives "2m", and 7300 gives "2h".
    /// </summary>
    private static string BridgeAgeLabel(int seconds)
    {
        if (seconds >= 3600) return $"{seconds / 3600}h";
        if (seconds >= 60) return $"{seconds / 60}m";
        return $"{seconds}s";
    }
}
