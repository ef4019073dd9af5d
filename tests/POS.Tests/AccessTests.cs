/*
 * Exercises the owner-admin service on permissions, roles, staff users, approval rules, and
 * approvals by PIN or one-time code. The fixture replaces tenant feature and owner-admin
 * repository members with lambdas that read and write the lists held by each test instance. Each
 * assertion can therefore check both the service's answer and what reached those lists. A refused
 * request is expected to throw before the repository, leaving the lists as they were. xUnit builds
 * a new instance for each test, so lists, PINs and the id counter start fresh every time.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;
using static POS.Tests.AdminTestKit;

namespace POS.Tests;

/// <summary>
/// Permissions and roles, staff users, and approvals.
/// </summary>
public sealed class AccessTests : IDisposable
{
    /// <summary>
    /// Codes the replaced GetPermissionsAsync returns, with ids 1 to 6 in this order; SaveRole also
    /// filters requested codes against this list.
    /// </summary>
    private static readonly string[] Catalogue = ["sales.create", "retail.traceability.view", "retail.serial.sell", "retail.batch.sell", "retail.variants.manage", "users.staff.manage"];
    private readonly List<RoleDto> _roles = new();
    private readonly List<StaffUserDto> _staff = new();
    /// <summary>
    /// PINs by staff id, kept apart from StaffUserDto, which only carries HasPin; ValidatePin
    /// compares against these.
    /// </summary>
    private readonly Dictionary<int, string> _pins = new();
    private readonly List<ApprovalRuleDto> _rules = new();
    private readonly List<ApprovalOtpRequestDto> _otps = new();
    private readonly List<ApprovalAuditLogDto> _audit = new();
    private readonly PosFixture _fixture;
    /// <summary>
    /// One counter serves roles, staff users and approval rules, so their ids never collide within
    /// a test: a role saved first gets 1, a staff user saved next gets 2.
    /// </summary>
    private int _nextId;

    /// <summary>
    /// Each replaced member gets the call's arguments as an object array in parameter order, so
    /// args[0] is the request DTO and args[1] of IsEnabledAsync is the feature code. Pending codes
    /// leave out expired ones and come newest first; audit reads come newest first, cut to the
    /// filter's Take.
    /// </summary>
    public AccessTests()
    {
        // Permissions, roles, staff users and approvals run usp_OwnerAdmin_* procedures or T-SQL over
        // dbo.ApprovalOtpRequests, which SQLite cannot run; the fields above stand in for the tables.
        // The tenant feature check runs T-SQL too: here the tenant has SERIAL_IMEI and nothing else.
        _fixture = new PosFixture(services => services
            .AddDouble<ITenantFeatureRepository, TenantFeatureRepository>(features => features
                .Replace("IsEnabledAsync", args => Done((string)args[1]! == "SERIAL_IMEI")))
            .AddDouble<IOwnerAdminRepository, OwnerAdminRepository>(repository => repository
                .Replace("GetPermissionsAsync", _ => Done(Catalogue.Select((code, index) => new PermissionDto { Id = index + 1, Code = code, IsActive = true }).ToList()))
                .Replace("SaveRoleAsync", args => Done(SaveRole((RoleUpsertDto)args[0]!)))
                .Replace("GetRolesAsync", _ => Done(_roles.ToList()))
                .Replace("SaveStaffUserAsync", args => Done(SaveStaff((StaffUserUpsertDto)args[0]!)))
                .Replace("GetStaffUsersAsync", _ => Done(_staff.ToList()))
                .Replace("DeleteStaffUserAsync", args => Task.FromResult(_staff.RemoveAll(user => user.Id == (int)args[0]!)))
                .Replace("SaveApprovalRuleAsync", args => Done(SaveRule((ApprovalRuleUpsertDto)args[0]!)))
                .Replace("GetApprovalRulesAsync", _ => Done(_rules.ToList()))
                .Replace("ValidateApprovalAsync", args => Done(ValidatePin((ApprovalValidationRequestDto)args[0]!)))
                .Replace("CreateApprovalOtpAsync", args => Done(CreateOtp((ApprovalOtpCreateDto)args[0]!)))
                .Replace("ValidateApprovalOtpAsync", args => Done(ValidateOtp((ApprovalOtpValidateDto)args[0]!)))
                .Replace("GetPendingApprovalOtpsAsync", _ => Done(_otps.Where(otp => otp.ExpiresAt > DateTime.UtcNow).OrderByDescending(otp => otp.CreatedAt).ToList()))
                .Replace("GetApprovalAuditLogsAsync", args => Done(_audit.OrderByDescending(log => log.Id).Take(((ApprovalAuditFilterDto)args[0]!).Take).ToList()))));
    }

    public void Dispose() => _fixture.Dispose();

    /// <summary>
    /// The role's permission set is replaced by the given codes; unknown codes are ignored.
    /// </summary>
    private RoleDto SaveRole(RoleUpsertDto request)
    {
        // Every call appends a new role with a fresh id; Intersect keeps only catalogue codes, in
        // request order and without repeats, so ["sales.create", "made.up"] becomes
        // ["sales.create"].
        var role = new RoleDto { Id = ++_nextId, Code = request.Code, Name = request.Name, IsActive = request.IsActive, PermissionCodes = request.PermissionCodes.Intersect(Catalogue).ToList() };
        _roles.Add(role);
        return role;
    }

    private StaffUserDto SaveStaff(StaffUserUpsertDto request)
    {
        // UserName and OutletIds are copied as the service passes them, so any login clean-up the
        // tests expect happens in the service. Whitespace-only values count as no PIN or password.
        var user = new StaffUserDto
        {
            Id = ++_nextId, FullName = request.FullName, UserName = request.UserName, RoleId = request.RoleId, OutletIds = request.OutletIds, IsActive = request.IsActive,
            HasPin = !string.IsNullOrWhiteSpace(request.Pin), HasPassword = !string.IsNullOrWhiteSpace(request.Password)
        };
        // Only a real PIN is stored, trimmed; a user without one can never match in ValidatePin.
        if (user.HasPin)
            _pins[user.Id] = request.Pin.Trim();
        _staff.Add(user);
        return user;
    }

    /// <summary>
    /// Rules are matched by action code; turning approval off clears the approver role.
    /// </summary>
    private ApprovalRuleDto SaveRule(ApprovalRuleUpsertDto request)
    {
        // At most one rule exists per action code, because a save for a known code updates that
        // rule in place instead of adding another.
        var rule = _rules.SingleOrDefault(item => item.ActionCode == request.ActionCode);
        if (rule is null)
            _rules.Add(rule = new ApprovalRuleDto { Id = ++_nextId, ActionCode = request.ActionCode, ActionName = request.ActionCode });
        (rule.RequiresApproval, rule.ApproverRoleId, rule.IsActive) = (request.RequiresApproval, request.RequiresApproval ? request.ApproverRoleId : null, request.IsActive);
        return rule;
    }

    /// <summary>
    /// Inactive rules and rules not requiring approval count as no rule, so ValidatePin approves
    /// without a PIN and CreateOtp refuses.
    /// </summary>
    private ApprovalRuleDto? RuleFor(string actionCode) => _rules.SingleOrDefault(rule => rule.ActionCode == actionCode && rule.IsActive && rule.RequiresApproval);

    /// <summary>
    /// An active staff user of the rule's approver role at the outlet approves with their PIN; every
    /// check is written to the audit log.
    /// </summary>
    private ApprovalValidationResultDto ValidatePin(ApprovalValidationRequestDto request)
    {
        var rule = RuleFor(request.ActionCode);
        // The approver must hold the rule's role, be assigned to the request's outlet and own
        // exactly this PIN; the first such user wins.
        var approver = _staff.FirstOrDefault(user => user.RoleId == rule?.ApproverRoleId && user.OutletIds.Contains(request.OutletId) && _pins.GetValueOrDefault(user.Id) == request.Pin);
        // Three outcomes: no rule gives approved but not required; a rule with a match gives
        // approved with the approver's id and name; a rule without one gives refused. All three
        // are logged with the outlet.
        return Log(new()
        {
            ActionName = request.ActionCode, IsRequired = rule is not null, IsApproved = rule is null || approver is not null, ApprovedByStaffUserId = approver?.Id,
            ApprovedByName = approver?.FullName ?? "", Message = rule is null ? "Approval is not required." : approver is null ? "Invalid approver PIN." : "Approved."
        }, request.ActionCode, request.OutletId);
    }

    private ApprovalOtpRequestDto CreateOtp(ApprovalOtpCreateDto request)
    {
        _ = RuleFor(request.ActionCode) ?? throw new BusinessRuleException("OTP approval is not configured for this action.");
        // Random.Shared.Next(1_000_000) yields 0 to 999999, and "D6" left-pads to six digits, so
        // 42 becomes "000042". The request expires ten minutes after creation.
        var otp = new ApprovalOtpRequestDto
        {
            Id = Guid.NewGuid(), ActionCode = request.ActionCode, Amount = request.Amount, CustomerName = request.CustomerName.Trim(), OtpCode = Random.Shared.Next(1_000_000).ToString("D6"),
            CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddMinutes(10)
        };
        _otps.Add(otp);
        // The insert reads the new row back, so the caller gets a copy, not the stored request.
        return new() { Id = otp.Id, ActionCode = otp.ActionCode, OtpCode = otp.OtpCode, ExpiresAt = otp.ExpiresAt };
    }

    /// <summary>
    /// A matching, unexpired code is used up at once; every attempt on a known request is logged.
    /// </summary>
    private ApprovalValidationResultDto ValidateOtp(ApprovalOtpValidateDto request)
    {
        // An unknown request id returns a required, unapproved result and writes no audit entry.
        var otp = _otps.SingleOrDefault(item => item.Id == request.RequestId);
        if (otp is null)
            return new() { IsRequired = true, Message = "OTP request was not found." };
        // The && short-circuits, so Remove runs only on a matching code. A wrong code leaves the
        // request pending for another try; a right one consumes it, so a second use finds nothing.
        // The submitted code is trimmed, the stored one is not.
        var approved = otp.OtpCode == request.OtpCode.Trim() && _otps.Remove(otp);
        return Log(new() { IsRequired = true, IsApproved = approved, ActionName = otp.ActionCode, Message = approved ? "Approved by OTP." : "Invalid approval OTP." }, otp.ActionCode, null);
    }

    private ApprovalValidationResultDto Log(ApprovalValidationResultDto result, string actionCode, int? outletId)
    {
        // Ids run 1, 2, 3 in insertion order, which the audit read sorts newest first; OTP checks
        // log a null outlet.
        _audit.Add(new() { Id = _audit.Count + 1, ActionCode = actionCode, IsApproved = result.IsApproved, IsRequired = result.IsRequired, ApprovedByName = result.ApprovedByName, OutletId = outletId, Message = result.Message });
        return result;
    }

    private static StaffUserUpsertDto Staffer(string fullName, string userName, Action<StaffUserUpsertDto>? more = null)
    {
        // By default a new staff user has role 2, outlet 1 and PIN "4321" and is active; the
        // optional action overrides fields before the request is returned.
        var user = new StaffUserUpsertDto { FullName = fullName, UserName = userName, RoleId = 2, OutletIds = [1], Pin = "4321", IsActive = true };
        more?.Invoke(user);
        return user;
    }

    [Fact]
    public async Task Permissions_follow_the_tenants_features_and_roles_are_saved_and_listed()
    {
        // The owner of tenant 3 has no outlets; the super admin scope beside it gives the platform
        // view.
        using var scope = _fixture.CreateScope(Owner(3));
        var admin = scope.Get<IOwnerAdminService>();
        using var platform = _fixture.CreateScope(SuperAdmin());

        // With only SERIAL_IMEI on, the owner is expected to miss retail.batch.sell and
        // retail.variants.manage, while the super admin gets all six codes.
        Assert.Equal(["sales.create", "retail.traceability.view", "retail.serial.sell", "users.staff.manage"], (await admin.GetPermissionsAsync()).Select(permission => permission.Code));
        Assert.Equal(Catalogue, (await platform.Get<IOwnerAdminService>().GetPermissionsAsync()).Select(permission => permission.Code));
        var cashier = await admin.SaveRoleAsync(new() { Code = "CASHIER", Name = "Cashier", PermissionCodes = ["sales.create", "made.up"] });
        await admin.SaveRoleAsync(new() { Code = "MANAGER", Name = "Manager", PermissionCodes = ["sales.create", "retail.serial.sell"] });

        Assert.Equal(["sales.create"], cashier.PermissionCodes);
        Assert.Equal(["CASHIER", "MANAGER"], (await admin.GetRolesAsync()).Select(role => role.Code));
        // A blank code is refused by the service with its own message.
        await Refused(() => admin.SaveRoleAsync(new() { Code = " ", Name = "Waiter" }), "Role name and code are required.");
    }

    [Fact]
    public async Task A_role_manager_who_is_not_the_owner_grants_only_permissions_they_hold_outside_users()
    {
        // A non-owner holding users.roles.manage and sales.create; each refused code, the wildcard
        // included, is one this caller does not hold.
        using var scope = _fixture.CreateScope(Staff(3, "users.roles.manage", "sales.create"));
        var admin = scope.Get<IOwnerAdminService>();

        foreach (var code in new[] { "*", "users.staff.manage", "retail.serial.sell" })
        {
            var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => admin.SaveRoleAsync(new() { Code = "WAITER", Name = "Waiter", PermissionCodes = ["sales.create", code] }));
            Assert.Equal($"You cannot assign the {code} permission.", refused.Message);
        }
        Assert.Equal(["sales.create"], (await admin.SaveRoleAsync(new() { Code = "WAITER", Name = "Waiter", PermissionCodes = ["sales.create"] })).PermissionCodes);
        using var cashier = _fixture.CreateScope(Staff(3, "sales.create"));
        // Without users.roles.manage, even listing roles is refused with
        // UnauthorizedAccessException.
        var denied = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => cashier.Get<IOwnerAdminService>().GetRolesAsync());
        Assert.Equal("You do not have permission to manage roles and permissions.", denied.Message);
    }

    [Fact]
    public async Task Staff_users_are_saved_with_a_clean_login_listed_and_deleted()
    {
        using var scope = _fixture.CreateScope(Owner(3));
        var admin = scope.Get<IOwnerAdminService>();
        // Asha has only a PIN; Ravi has a password, no PIN and two outlets.
        var asha = await admin.SaveStaffUserAsync(Staffer("Asha K", "  Asha.K@Shop ", user => user.Pin = "123456"));
        var ravi = await admin.SaveStaffUserAsync(Staffer("Ravi", "ravi_01", user => (user.Pin, user.Password, user.OutletIds) = ("", "s3cret!", [1, 2])));

        await admin.DeleteStaffUserAsync(ravi.Id);

        // SaveStaff copies UserName unchanged, so "asha.kshop" shows that the service trims,
        // lowercases and drops the '@' from "  Asha.K@Shop ".
        Assert.Equal(("asha.kshop", true, false), (asha.UserName, asha.HasPin, asha.HasPassword));
        Assert.Equal([asha.Id], (await admin.GetStaffUsersAsync()).Select(user => user.Id));
        await Refused(() => admin.SaveStaffUserAsync(Staffer("Meena", "meena", user => user.Pin = "12ab")), "PIN must contain numbers only.");
    }

    /// <summary>
    /// Each row breaks one rule. "@@@" is expected to leave no usable login, Range(1, 0) yields no
    /// outlets and three digits is too short. An empty PIN with a whitespace password counts as
    /// neither.
    /// </summary>
    [Theory]
    [InlineData("@@@", "1234", "", 1, "Enter a login username for this staff member.")]
    [InlineData("meena", "1234", "", 0, "Select at least one outlet this staff member can access.")]
    [InlineData("meena", "123", "", 1, "PIN must be between 4 and 8 digits.")]
    [InlineData("meena", "", " ", 1, "Set a password or numeric PIN for new staff users.")]
    public async Task A_new_staff_user_needs_a_login_an_outlet_and_a_pin_of_four_to_eight_digits_or_a_password(string userName, string pin, string password, int outlets, string message)
    {
        using var scope = _fixture.CreateScope(Owner(3));

        await Refused(() => scope.Get<IOwnerAdminService>().SaveStaffUserAsync(Staffer("Meena", userName, user => (user.Pin, user.Password, user.OutletIds) = (pin, password, Enumerable.Range(1, outlets).ToList()))), message);
        // Every refusal comes before SaveStaff, so the staff list stays empty.
        Assert.Empty(_staff);
    }

    [Fact]
    public async Task An_approval_rule_is_met_by_an_approvers_pin_or_a_one_time_code_and_both_are_audited()
    {
        using var scope = _fixture.CreateScope(Owner(3));
        var admin = scope.Get<IOwnerAdminService>();
        // Meena holds approver role 5, outlet 1 by default and PIN 2468.
        await admin.SaveStaffUserAsync(Staffer("Meena", "meena", user => (user.RoleId, user.Pin) = (5, "2468")));
        await admin.SaveApprovalRuleAsync(new() { ActionCode = "bill.void", RequiresApproval = true, ApproverRoleId = 5, IsActive = true });

        Assert.Equal([("bill.void", 5)], (await admin.GetApprovalRulesAsync()).Select(rule => (rule.ActionCode, rule.ApproverRoleId ?? 0)));
        // Matches Meena by role, outlet and PIN; the replaced member does not read BillToken.
        var byPin = await admin.ValidateApprovalAsync(new() { ActionCode = "bill.void", OutletId = 1, Pin = "2468", BillToken = "B-17" });
        Assert.Equal((true, true, "Meena"), (byPin.IsRequired, byPin.IsApproved, byPin.ApprovedByName));
        var otp = await admin.CreateApprovalOtpAsync(new() { ActionCode = "bill.void", OutletId = 1, Amount = 450, CustomerName = "Ravi" });
        // CreateOtp returns the code, so an empty OtpCode here shows that the service withholds it
        // from the requester. The test reads it from the pending list, as an approver would.
        Assert.Empty(otp.OtpCode);
        var pending = Assert.Single(await admin.GetPendingApprovalOtpsAsync());
        Assert.Equal(otp.Id, pending.Id);
        Assert.True((await admin.ValidateApprovalOtpAsync(new() { RequestId = otp.Id, OtpCode = $" {pending.OtpCode} " })).IsApproved);
        // The successful check removed the request, so nothing is left pending.
        Assert.Empty(await admin.GetPendingApprovalOtpsAsync());
        // Newest first puts the OTP approval ahead of the earlier PIN approval.
        Assert.Equal(["Approved by OTP.", "Approved."], (await admin.GetApprovalAuditLogsAsync(new())).Select(log => log.Message));
        // A five-digit code gets a format message rather than the repository's "Invalid approval
        // OTP.".
        await Refused(() => admin.ValidateApprovalOtpAsync(new() { RequestId = otp.Id, OtpCode = "12345" }), "Approval OTP must be 6 digits.");
    }

    [Fact]
    public async Task Approval_requests_are_checked_before_they_reach_the_store_and_the_audit_log_reads_25_to_500_rows()
    {
        using var scope = _fixture.CreateScope(Owner(3));
        var admin = scope.Get<IOwnerAdminService>();
        // Calls Log directly to put 30 entries in the audit list without going through the
        // service.
        for (var index = 0; index < 30; index++)
            Log(new() { Message = $"Check {index}" }, "bill.void", 1);

        await Refused(() => admin.SaveApprovalRuleAsync(new() { ActionCode = "bill.void", RequiresApproval = true, ApproverRoleId = 0 }), "Choose an approver role when approval is required.");
        await Refused(() => admin.ValidateApprovalAsync(new() { ActionCode = "bill.void", Pin = "2468" }), "Outlet is required for approval.");
        await Refused(() => admin.CreateApprovalOtpAsync(new() { ActionCode = "credit.sale", OutletId = 1, Amount = 0 }), "Credit amount is required for OTP approval.");
        await Refused(() => admin.ValidateApprovalOtpAsync(new() { OtpCode = "123456" }), "OTP request is required.");
        // Take 1 is expected to be raised to the floor of 25, so 25 of the 30 rows come back.
        Assert.Equal(25, (await admin.GetApprovalAuditLogsAsync(new() { Take = 1 })).Count);
        // No rule was stored and the audit list holds only the seeded 30, so each refused call
        // stopped before the repository.
        Assert.Empty(_rules);
        Assert.Equal(30, _audit.Count);
    }
}
