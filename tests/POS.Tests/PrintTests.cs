/*
 * Tests print routes, print dispatch and jobs, print bridges, and retention and purge through
 * IOwnerAdminService and IPrintDispatchService. The owner-admin route members and the print-job
 * repository members are answered by lambdas over this class's lists and dictionaries. The
 * print-job ones are built per caller, so a heartbeat can put a bridge in the caller's outlet.
 * Routes and jobs share one id counter, and _touched records when each job was created or last
 * changed, which Purge ages against. Dispatch tests seed routes and bridges straight into the
 * lists to control which route and bridge the service picks.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;
using static POS.Tests.AdminTestKit;

namespace POS.Tests;

/// <summary>
/// Print routes, print jobs, print bridges, retention and purge.
/// </summary>
public sealed class PrintTests : IDisposable
{
    /// <summary>
    /// Saved routes; ids come from _nextId unless a test adds routes with fixed ids.
    /// </summary>
    private readonly List<PrintRouteDto> _routes = new();
    private readonly List<PrintJobDto> _jobs = new();
    /// <summary>
    /// Last-touched time per job id, set by Queue, Claim and UpdateStatus; Purge indexes it for
    /// each job it checks, so every job must come in through Queue.
    /// </summary>
    private readonly Dictionary<int, DateTime> _touched = new();
    /// <summary>
    /// Bridges are matched by exact name.
    /// </summary>
    private readonly List<PrintBridgeStatusDto> _bridges = new();
    /// <summary>
    /// Keyed by outlet id, with 0 for settings that have no outlet; a lookup falls back to key 0
    /// and then to built-in defaults of 24 hours, 7 days and 5000 rows.
    /// </summary>
    private readonly Dictionary<int, PrintJobRetentionSettingsDto> _retention = new();
    private readonly PosFixture _fixture;
    /// <summary>
    /// One counter for both route and job ids, so their ids interleave.
    /// </summary>
    private int _nextId;

    public PrintTests()
    {
        // Print routes run usp_OwnerAdmin_*PrintRoute(s) and a T-SQL delete, and every print job,
        // bridge and retention member runs dbo.usp_PrintJobs_* procedures or T-SQL over
        // dbo.PrintBridgeStatuses; SQLite runs none of them. The fields above stand in for the tables.
        _fixture = new PosFixture(services => services
            .AddDouble<IOwnerAdminRepository, OwnerAdminRepository>(repository => repository
                .Replace("GetPrintRoutesAsync", args => Done(_routes.Where(route => args[0] is null || route.OutletId is null || route.OutletId == (int?)args[0]).ToList()))
                .Replace("SavePrintRouteAsync", args => Done(SaveRoute((PrintRouteUpsertDto)args[0]!)))
                .Replace("DeletePrintRouteAsync", args => Task.FromResult(_routes.RemoveAll(route => route.Id == (int)args[0]!))))
            .AddCallerDouble<IPrintJobRepository, PrintJobRepository>((repository, caller) => repository
                .Replace("CreateAsync", args => Done(Queue((PrintJobDto)args[0]!, DateTime.UtcNow)))
                .Replace("ClaimAsync", args => Done(Claim((int)args[0]!, ((PrintJobClaimRequestDto)args[1]!).BridgeName)))
                .Replace("GetPendingAsync", args => Done(Jobs((int?)args[0]).Where(job => job.Status == "Queued").OrderBy(job => job.CreatedAt).ThenBy(job => job.Id).Take((int)args[1]!).ToList()))
                .Replace("GetRecentAsync", args => Done(Jobs((int?)args[0]).Where(job => (string)args[1]! == "" || job.Status == (string)args[1]!)
                    .OrderByDescending(job => job.CreatedAt).ThenByDescending(job => job.Id).Take((int)args[2]!).ToList()))
                .Replace("UpdateStatusAsync", args => Done(UpdateStatus((int)args[0]!, (PrintJobStatusUpdateDto)args[1]!)))
                .Replace("PurgeAsync", args => Done(Purge((int?)args[0], (int)args[1]!, (int)args[2]!, (int)args[3]!)))
                .Replace("SaveRetentionSettingsAsync", args => Done(_retention[((PrintJobRetentionSettingsDto)args[0]!).OutletId ?? 0] = (PrintJobRetentionSettingsDto)args[0]!))
                .Replace("GetRetentionSettingsAsync", args => Done(_retention.GetValueOrDefault((int?)args[0] ?? 0) ?? _retention.GetValueOrDefault(0)
                    ?? new PrintJobRetentionSettingsDto { OutletId = (int?)args[0], PrintedRetentionHours = 24, FailedRetentionDays = 7, MaxRows = 5000 }))
                .Replace("GetBridgeStatusesAsync", args => Done(_bridges.Where(bridge => args[0] is null || bridge.OutletId == (int?)args[0]).ToList()))
                .Replace("SaveBridgeHeartbeatAsync", args => Done(Heartbeat((PrintBridgeHeartbeatDto)args[0]!, caller)))
                .Replace("StopBridgeAsync", args => Done(Stop((string)args[0]!)))));
    }

    public void Dispose() => _fixture.Dispose();

    /// <summary>
    /// A null outlet selects jobs of every outlet.
    /// </summary>
    private IEnumerable<PrintJobDto> Jobs(int? outletId) => _jobs.Where(job => outletId is null || job.OutletId == outletId);

    private PrintRouteDto SaveRoute(PrintRouteUpsertDto request)
    {
        // Id 0 creates a route with the next id; any other id must already exist or the save
        // throws. Every field is then copied from the request, overwriting an existing route
        // entirely.
        var route = request.Id == 0 ? new PrintRouteDto { Id = ++_nextId } : _routes.SingleOrDefault(item => item.Id == request.Id) ?? throw new BusinessRuleException("Print route was not found.");
        (route.OutletId, route.RouteName, route.PrintType, route.ServiceMode, route.StationName, route.CounterName) = (request.OutletId, request.RouteName, request.PrintType, request.ServiceMode, request.StationName, request.CounterName);
        (route.CategoryIdsCsv, route.PrinterName, route.ConnectionType, route.Address, route.Copies) = (request.CategoryIdsCsv, request.PrinterName, request.ConnectionType, request.Address, request.Copies);
        (route.PaperProfile, route.PrintTemplate, route.PrintDensity, route.FontScale, route.LineWidthChars) = (request.PaperProfile, request.PrintTemplate, request.PrintDensity, request.FontScale, request.LineWidthChars);
        (route.SafeWidthMm, route.IsDefault, route.IsActive) = (request.SafeWidthMm, request.IsDefault, request.IsActive);
        // Only new routes are added; an edit has already changed the route object held in the
        // list.
        if (request.Id == 0)
            _routes.Add(route);
        return route;
    }

    /// <summary>
    /// The creation time also becomes the last-touched time; the retention test passes past times
    /// to age its jobs.
    /// </summary>
    private PrintJobDto Queue(PrintJobDto job, DateTime at)
    {
        (job.Id, job.CreatedAt) = (++_nextId, at);
        _touched[job.Id] = at;
        _jobs.Add(job);
        return job;
    }

    /// <summary>
    /// Only a queued job can be claimed; otherwise no job comes back.
    /// </summary>
    private PrintJobDto? Claim(int id, string bridgeName)
    {
        // A claimed job is no longer Queued, so a second claim finds nothing and returns null.
        var job = _jobs.SingleOrDefault(item => item.Id == id && item.Status == "Queued");
        if (job is not null)
            (job.Status, job.Message, _touched[id]) = ("Printing", $"Claimed by {bridgeName}.", DateTime.UtcNow);
        return job;
    }

    private PrintJobDto UpdateStatus(int id, PrintJobStatusUpdateDto request)
    {
        // Unknown ids throw; status and message are trimmed and the touch time refreshed.
        var job = _jobs.SingleOrDefault(item => item.Id == id) ?? throw new BusinessRuleException("Print job was not found.");
        (job.Status, job.Message, _touched[id]) = (request.Status.Trim(), request.Message.Trim(), DateTime.UtcNow);
        // Printed jobs drop their content.
        if (job.Status == "Printed")
            (job.HtmlContent, job.TextContent) = ("", "");
        return job;
    }

    /// <summary>
    /// Deletes, up to maxRows, printed and browser jobs untouched for the hours given and failed
    /// jobs untouched for the days given, with the procedure's own fallbacks for values out of range.
    /// </summary>
    private int Purge(int? outletId, int printedHours, int failedDays, int maxRows)
    {
        // Values below 1 take the defaults 24 hours, 7 days and 5000 rows, and larger ones are
        // capped at 720 hours, 90 days and 50000 rows. Example: 1000 hours becomes 720 and 0 days
        // becomes 7.
        printedHours = printedHours < 1 ? 24 : Math.Min(printedHours, 720);
        failedDays = failedDays < 1 ? 7 : Math.Min(failedDays, 90);
        maxRows = maxRows < 1 ? 5000 : Math.Min(maxRows, 50000);
        var now = DateTime.UtcNow;
        // Printed and both browser statuses age by hours, Failed by days; Queued and Printing jobs
        // are never purged. Take keeps the first maxRows matches in list order.
        var expired = Jobs(outletId).Where(job =>
                (job.Status is "Printed" or "Browser Preview" or "Browser Fallback" && _touched[job.Id] < now.AddHours(-printedHours))
                || (job.Status == "Failed" && _touched[job.Id] < now.AddDays(-failedDays)))
            .Take(maxRows).ToList();
        // Counts the jobs actually removed.
        return expired.Count(_jobs.Remove);
    }

    /// <summary>
    /// Inserts or refreshes the bridge by name, online now, in the caller's first outlet.
    /// </summary>
    private PrintBridgeStatusDto Heartbeat(PrintBridgeHeartbeatDto request, ICurrentUserContext caller)
    {
        // Exact name match, so the service must trim the name before this.
        var bridge = _bridges.SingleOrDefault(item => item.BridgeName == request.BridgeName);
        if (bridge is null)
            _bridges.Add(bridge = new PrintBridgeStatusDto { BridgeName = request.BridgeName });
        // Uses the caller's first outlet; a caller with no outlets keeps the bridge's previous
        // outlet, which is null for a new bridge.
        bridge.OutletId = caller.OutletIds.Count > 0 ? caller.OutletIds[0] : bridge.OutletId;
        (bridge.DefaultPrinterName, bridge.LocalPrinters, bridge.AllowedTargets) = (request.DefaultPrinterName, request.LocalPrinters, request.AllowedTargets);
        (bridge.IsOnline, bridge.LastSeenAgeSeconds) = (true, 0);
        return bridge;
    }

    private PrintBridgeStatusDto Stop(string bridgeName)
    {
        // Unknown names throw; a known bridge is only marked offline and stays listed.
        var bridge = _bridges.SingleOrDefault(item => item.BridgeName == bridgeName) ?? throw new BusinessRuleException("Print bridge was not found.");
        bridge.IsOnline = false;
        return bridge;
    }

    /// <summary>
    /// An active route for one outlet, or for every outlet when outletId is null; more sets the
    /// rest.
    /// </summary>
    private static PrintRouteUpsertDto Route(int? outletId, string name, string printType, string printer, Action<PrintRouteUpsertDto>? more = null)
    {
        var route = new PrintRouteUpsertDto { OutletId = outletId, RouteName = name, PrintType = printType, PrinterName = printer, IsActive = true };
        more?.Invoke(route);
        return route;
    }

    [Fact]
    public async Task Print_routes_are_saved_listed_resolved_for_an_outlet_and_deleted()
    {
        using var scope = _fixture.CreateScope(Owner(1, 1));
        var admin = scope.Get<IOwnerAdminService>();
        // A shared default route for all outlets.
        var shared = await admin.SavePrintRouteAsync(Route(null, " Front counter ", "Receipt", "EPSON", route => route.IsDefault = true));
        // Thirty copies and a messy category list exercise normalisation.
        var bar = await admin.SavePrintRouteAsync(Route(1, "Bar", "Receipt", "TVS", route => (route.ConnectionType, route.Copies, route.CategoryIdsCsv) = ("Network", 30, "4, x, 4,0,9")));

        // Name trimmed and defaults filled in: one copy, Browser connection, Thermal80 paper and
        // 32-character lines.
        Assert.Equal(("Front counter", 1, "Browser", "Thermal80", 32), (shared.RouteName, shared.Copies, shared.ConnectionType, shared.PaperProfile, shared.LineWidthChars));
        // Copies are capped at 10; the category list drops the non-number, the duplicate 4 and the
        // 0, giving 4,9.
        Assert.Equal((10, "4,9"), (bar.Copies, bar.CategoryIdsCsv));
        // Outlet 1 lists its own route and the shared one.
        Assert.Equal(2, (await admin.GetPrintRoutesAsync(1)).Count);
        // Print type matches after trimming and regardless of case, and the outlet's own route
        // wins over the shared default.
        Assert.Equal(bar.Id, (await admin.ResolvePrintRouteAsync(1, " receipt "))!.Id);
        // Outlet 2 has only the shared route.
        Assert.Equal(shared.Id, (await admin.ResolvePrintRouteAsync(2, "Receipt"))!.Id);
        // No route for KOT at all gives null.
        Assert.Null(await admin.ResolvePrintRouteAsync(1, "KOT"));
        await admin.DeletePrintRouteAsync(bar.Id);
        // With the outlet's route gone, the shared one resolves for outlet 1.
        Assert.Equal(shared.Id, (await admin.ResolvePrintRouteAsync(1, "Receipt"))!.Id);
        // A whitespace printer name counts as missing.
        await Refused(() => admin.SavePrintRouteAsync(Route(1, "Kitchen", "KOT", " ")), "Route name, print type, and printer name are required.");
    }

    [Fact]
    public async Task A_route_resolves_to_an_active_one_the_default_first_then_by_name()
    {
        using var scope = _fixture.CreateScope(Owner(1, 1));
        var admin = scope.Get<IOwnerAdminService>();
        await admin.SavePrintRouteAsync(Route(1, "Bar", "KOT", "TVS"));
        await admin.SavePrintRouteAsync(Route(1, "Bakery", "KOT", "TVS"));
        // Assembly is marked default but inactive, so resolution skips it.
        await admin.SavePrintRouteAsync(Route(1, "Assembly", "KOT", "TVS", route => (route.IsDefault, route.IsActive) = (true, false)));
        var kitchen = await admin.SavePrintRouteAsync(Route(1, "Kitchen", "KOT", "EPSON", route => route.IsDefault = true));

        // The active default wins.
        Assert.Equal("Kitchen", (await admin.ResolvePrintRouteAsync(1, "KOT"))!.RouteName);
        await admin.DeletePrintRouteAsync(kitchen.Id);
        // Without an active default the first active route by name wins, Bakery before Bar.
        Assert.Equal("Bakery", (await admin.ResolvePrintRouteAsync(1, "KOT"))!.RouteName);
        await Refused(() => admin.ResolvePrintRouteAsync(1, " "), "Print type is required.");
    }

    [Fact]
    public async Task Print_jobs_are_dispatched_then_listed_claimed_and_marked_printed()
    {
        using var scope = _fixture.CreateScope(Owner(1, 1));
        // A network route with an address and two copies.
        await scope.Get<IOwnerAdminService>().SavePrintRouteAsync(Route(1, "Kitchen", "KOT", "Kitchen printer", route => (route.ConnectionType, route.Address, route.Copies) = ("Network", "192.168.1.50", 2)));
        // A bridge last seen 75 seconds ago whose allowed targets include the route's address.
        _bridges.Add(new() { BridgeName = "Kitchen PC", OutletId = 1, IsOnline = true, LastSeenAgeSeconds = 75, AllowedTargets = ["192.168.1.50"] });
        var print = scope.Get<IPrintDispatchService>();

        var first = await print.DispatchAsync(new() { OutletId = 1, PrintType = "KOT", TextContent = "1 x Dosa", TableCode = "T1", Token = "12" });
        var second = await print.DispatchAsync(new() { OutletId = 1, PrintType = "KOT", TextContent = "2 x Idli", Token = "13" });

        // The dispatch target is the route's address, not its printer name, and the copies come
        // from the route.
        Assert.Equal(("Queued", "192.168.1.50", 2, true), (first.Status, first.DispatchTarget, first.Copies, first.IsBridgeOnline));
        // 75 seconds is shown as 1m.
        Assert.Equal("Kitchen PC online, last seen 1m ago.", first.BridgeStatusMessage);
        // Pending jobs oldest first.
        Assert.Equal([first.PrintJobId, second.PrintJobId], (await print.GetPendingAsync(1)).Select(job => job.Id));
        // The bridge name is trimmed, and the status becomes Printing.
        Assert.Equal("Printing", (await print.ClaimAsync(first.PrintJobId, new() { BridgeName = " Kitchen PC " }))!.Status);
        // Already claimed, so null whichever bridge asks.
        Assert.Null(await print.ClaimAsync(first.PrintJobId, new() { BridgeName = "Bar PC" }));
        await print.UpdateStatusAsync(first.PrintJobId, new() { Status = "Printed" });
        // The status filter is trimmed.
        Assert.Equal([first.PrintJobId], (await print.GetRecentAsync(1, " Printed ")).Select(job => job.Id));
        Assert.Equal([second.PrintJobId], (await print.GetPendingAsync(1)).Select(job => job.Id));
        // Whitespace HTML and empty text both count as no content.
        await Refused(() => print.DispatchAsync(new() { OutletId = 1, PrintType = "KOT", HtmlContent = " ", TextContent = "" }), "Print content is required.");
    }

    /// <summary>
    /// Routes: 1 is the default browser KOT route, 2 a KOT route for category 7, 3 a KOT route for
    /// Counter 2 in Dine In, and 4 a receipt route with no outlet.
    /// </summary>
    [Theory]
    [InlineData("KOT", "7", "", "", "Queued", "10.0.0.7", true)] // a category match beats the default route
    [InlineData("KOT", "7", "Counter 2", "Dine In", "Queued", "10.0.0.7", true)] // category (8) beats counter and mode (6)
    [InlineData("KOT", "3", "Counter 2", "Dine In", "Queued", "Counter2 printer", false)] // allowed targets override local printers
    [InlineData("KOT", "3", "Counter 2", "Takeaway", "Browser Preview", "Any KOT", true)] // the mode filters the counter route out
    [InlineData("Receipt", "", "", "", "Queued", "10.0.0.9", false)] // a route for every outlet
    [InlineData("Bill", "", "", "", "Browser Fallback", "Browser", true)] // no route at all
    public async Task Dispatch_picks_the_most_specific_matching_route_and_a_bridge_that_serves_its_target(
        string printType, string categoryIds, string counter, string serviceMode, string status, string target, bool bridgeOnline)
    {
        _routes.AddRange(
        [
            new() { Id = 1, OutletId = 1, RouteName = "Any KOT", PrintType = "KOT", ServiceMode = "All", PrinterName = "Any KOT", ConnectionType = "Browser", Copies = 1, IsDefault = true, IsActive = true },
            new() { Id = 2, OutletId = 1, RouteName = "Bar", PrintType = "KOT", CategoryIdsCsv = "7", PrinterName = "Bar printer", Address = "10.0.0.7", ConnectionType = "Network", Copies = 1, IsActive = true },
            new() { Id = 3, OutletId = 1, RouteName = "Counter", PrintType = "KOT", CounterName = "Counter 2", ServiceMode = "Dine In", PrinterName = "Counter2 printer", ConnectionType = "Network", Copies = 1, IsActive = true },
            new() { Id = 4, RouteName = "Receipts", PrintType = "Receipt", PrinterName = "Receipt printer", Address = "10.0.0.9", ConnectionType = "Network", Copies = 1, IsActive = true }
        ]);
        // The one online bridge in outlet 1 lists the category route's address as allowed, while
        // the counter printer and the receipt address appear only in its local printers, which
        // rows 3 and 5 show do not count once allowed targets exist.
        _bridges.Add(new() { BridgeName = "Front PC", OutletId = 1, IsOnline = true, AllowedTargets = ["10.0.0.7"], LocalPrinters = ["Counter2 printer", "10.0.0.9"] });
        using var scope = _fixture.CreateScope(Owner(1, 1));

        // Category ids come from the comma list; an empty string gives none.
        var result = await scope.Get<IPrintDispatchService>().DispatchAsync(new()
        {
            OutletId = 1, PrintType = printType, CounterName = counter, ServiceMode = serviceMode, TextContent = "content",
            CategoryIds = categoryIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList()
        });

        // RequiresBrowserPrint holds exactly when the status is not Queued.
        Assert.Equal((status, target, bridgeOnline, status != "Queued"), (result.Status, result.DispatchTarget, result.IsBridgeOnline, result.RequiresBrowserPrint));
        // Every dispatch stores one job, browser ones included.
        Assert.Equal(result.PrintJobId, Assert.Single(_jobs).Id);
    }

    [Fact]
    public async Task A_job_status_change_needs_a_job_and_a_status_and_an_unnamed_claim_names_this_machine()
    {
        using var scope = _fixture.CreateScope(Owner(1, 1));
        var print = scope.Get<IPrintDispatchService>();
        // No Bill route exists, so dispatch falls back to the browser.
        var job = await print.DispatchAsync(new() { OutletId = 1, PrintType = "Bill", HtmlContent = "<p>Bill</p>" });
        Assert.Equal("Browser Fallback", job.Status);
        // The status can be set back to Queued, which makes the job claimable.
        Assert.Equal("Queued", (await print.UpdateStatusAsync(job.PrintJobId, new() { Status = "Queued" }))!.Status);

        // A blank bridge name is replaced with this machine's name.
        Assert.Equal($"Claimed by {Environment.MachineName}.", (await print.ClaimAsync(job.PrintJobId, new() { BridgeName = " " }))!.Message);
        await Refused(() => print.UpdateStatusAsync(job.PrintJobId, new() { Status = " " }), "Print status is required.");
        // Zero and negative ids are refused before any lookup.
        await Refused(() => print.UpdateStatusAsync(0, new() { Status = "Failed" }), "Print job is required.");
        await Refused(() => print.ClaimAsync(-3, new() { BridgeName = "Kitchen PC" }), "Print job is required.");
        // Only the claim changed the job; the refused updates left it Printing.
        Assert.Equal("Printing", Assert.Single(_jobs).Status);
    }

    [Fact]
    public async Task A_bridge_reports_a_heartbeat_is_listed_for_its_outlet_and_is_stopped()
    {
        // The heartbeat puts bridges in the caller's first outlet, which the assertions show is
        // outlet 1.
        using var scope = _fixture.CreateScope(Staff(1, "printing.manage"));
        var print = scope.Get<IPrintDispatchService>();

        // Names, printers and targets are trimmed, blanks dropped, and duplicate printers removed
        // regardless of case, keeping the first.
        var kitchen = await print.SaveBridgeHeartbeatAsync(new() { BridgeName = " Kitchen PC ", LocalPrinters = [" EPSON ", "epson", "", "TVS"], AllowedTargets = ["10.0.0.7 "], DefaultPrinterName = " EPSON " });
        await print.SaveBridgeHeartbeatAsync(new() { BridgeName = "Bar PC" });
        // Stop also trims the name.
        await print.StopBridgeAsync("Kitchen PC ");

        Assert.Equal(("Kitchen PC", 1, "EPSON"), (kitchen.BridgeName, kitchen.OutletId, kitchen.DefaultPrinterName));
        Assert.Equal(["EPSON", "TVS"], kitchen.LocalPrinters);
        Assert.Equal(["10.0.0.7"], kitchen.AllowedTargets);
        // The stopped bridge stays listed but offline, after the one registered first.
        Assert.Equal([("Kitchen PC", false), ("Bar PC", true)], (await print.GetBridgeStatusesAsync(1)).Select(bridge => (bridge.BridgeName, bridge.IsOnline)));
        await Refused(() => print.StopBridgeAsync(" "), "Print bridge name is required.");
    }

    [Fact]
    public async Task Retention_settings_and_purge_limits_are_kept_within_their_bounds()
    {
        using var scope = _fixture.CreateScope(Owner(1, 1));
        var print = scope.Get<IPrintDispatchService>();
        // Save clamps out-of-range values: 0 hours to 1, 365 days to 90 and 999999 rows to 50000.
        var saved = await print.SaveRetentionSettingsAsync(new() { OutletId = 1, PrintedRetentionHours = 0, FailedRetentionDays = 365, MaxRows = 999999 });
        var now = DateTime.UtcNow;
        // Ages are in hours before now.
        foreach (var (status, age) in new[] { ("Printed", 800.0), ("Printed", 2), ("Failed", 12), ("Failed", 50), ("Queued", 1000) })
            Queue(new PrintJobDto { OutletId = 1, PrintType = "KOT", Status = status }, now.AddHours(-age));

        Assert.Equal((1, 90, 50000), (saved.PrintedRetentionHours, saved.FailedRetentionDays, saved.MaxRows));
        // Outlet 1 reads its saved settings; outlet 2 has none and there is no key-0 entry, so it
        // gets the defaults.
        Assert.Equal(90, (await print.GetRetentionSettingsAsync(1)).FailedRetentionDays);
        Assert.Equal(24, (await print.GetRetentionSettingsAsync(2)).PrintedRetentionHours);
        // The service clamps before the repository, 1000 hours to 720 and 0 days to 1, so the
        // 800-hour Printed job and the 50-hour Failed job go while the 12-hour Failed job and the
        // Queued job stay.
        Assert.Equal(2, await print.PurgeAsync(1, printedRetentionHours: 1000, failedRetentionDays: 0, maxRows: 100000));
        Assert.Equal([("Printed", 2), ("Failed", 12), ("Queued", 1000)], _jobs.Select(job => (job.Status, (int)Math.Round((now - job.CreatedAt).TotalHours))));
        // Both are far older than the 720-hour cap.
        Queue(new PrintJobDto { OutletId = 1, Status = "Printed" }, now.AddDays(-40));
        Queue(new PrintJobDto { OutletId = 1, Status = "Printed" }, now.AddDays(-41));
        // Only one of the two old Printed jobs goes, so the service raises maxRows 0 to 1 instead
        // of passing it on to the repository's 5000 fallback.
        Assert.Equal(1, await print.PurgeAsync(1, maxRows: 0));
    }
}
