using System.Data;
using System.Security.Cryptography;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    /// <summary>
    /// The procedure saves the client and its Owner Admin login. The GST and business profile
    /// columns come from later migrations, so each is written only when the probe finds it. The
    /// client is then read back through the client list, with its setup and activity details.
    /// </summary>
    public async Task<ClientTenantDto> SaveClientAsync(ClientTenantUpsertDto request, CancellationToken cancellationToken = default)
    {
        // The role check runs before any database call, so a non-Super Admin caller causes no
        // writes at all.
        if (!currentUserService.IsSuperAdmin) throw new UnauthorizedAccessException("Only Super Admin can manage clients.");
        // A blank or whitespace-only owner password is sent as null rather than as the typed
        // whitespace.
        var rows = await ReadRowsAsync("dbo.usp_SuperAdmin_UpsertClient", CommandType.StoredProcedure, ReadClient, cancellationToken,
            ("@Id", request.Id), ("@Code", request.Code), ("@Name", request.Name), ("@ContactName", request.ContactName),
            ("@ContactPhone", request.ContactPhone), ("@ContactEmail", request.ContactEmail), ("@Country", request.Country),
            ("@City", request.City), ("@State", request.State), ("@IsActive", request.IsActive), ("@OwnerUserName", request.OwnerUserName),
            ("@OwnerDisplayName", request.OwnerDisplayName),
            ("@OwnerPassword", string.IsNullOrWhiteSpace(request.OwnerPassword) ? null : request.OwnerPassword));
        // First() throws if the procedure returns no row, so the follow-up update never runs
        // without a saved Id.
        var saved = rows.First();

        // Only these fixed column names reach the command text; the values are parameters.
        var assignments = new List<string>();
        // Each column is probed separately, which means up to five existence checks on every save.
        foreach (var column in new[] { "IsGstRegistered", "Gstin", "LegalName", "RequireHsnForGstBilling", "BusinessProfileCode" })
        {
            if (await ClientTenantColumnExistsAsync(column, cancellationToken))
            {
                assignments.Add($"{column}=@{column}");
            }
        }

        // When none of the columns exist, the update is skipped and the request's GST and profile
        // fields are not stored.
        if (assignments.Count > 0)
        {
            // All five value parameters are always passed. The command text refers only to those
            // whose columns were found. UpdatedAt is set again here because this is a second write
            // after the procedure.
            await ExecuteAsync($"UPDATE dbo.ClientTenants SET {string.Join(",", assignments)},UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;", CommandType.Text, cancellationToken,
                ("@Id", saved.Id), ("@IsGstRegistered", request.IsGstRegistered), ("@Gstin", request.Gstin), ("@LegalName", request.LegalName),
                ("@RequireHsnForGstBilling", request.RequireHsnForGstBilling), ("@BusinessProfileCode", request.BusinessProfileCode));
        }

        // The whole client list is read and filtered in memory. If the saved client is not in it,
        // the bare procedure row is returned without setup and activity details.
        return (await GetClientsAsync(cancellationToken)).FirstOrDefault(client => client.Id == saved.Id) ?? saved;
    }

    /// <summary>
    /// Platform-wide totals for Super Admin. Each client is counted under its current subscription,
    /// picked in the same order GetSubscriptionAsync uses; a client with none counts as inactive. A
    /// hub is online when it is enabled, entitled and seen in the last ten minutes.
    /// </summary>
    public async Task<PlatformFleetDashboardDto> GetPlatformFleetAsync(CancellationToken cancellationToken = default)
    {
        // Authorisation is checked before the query is built.
        if (!currentUserService.IsSuperAdmin) throw new UnauthorizedAccessException("Only Super Admin can view the platform fleet.");
        // The operational flag comes from a later hub migration; without it no hub counts as ready.
        var operationalSql = await HasOutletHubRegistrationColumnAsync("OperationalDataReady", cancellationToken) ? "OperationalDataReady=1" : "1=0";
        // With no GROUP BY, this aggregate returns exactly one row even when there are no clients.
        // OUTER APPLY keeps clients that have no subscription; their Status is NULL, so they count
        // as inactive. Because Active sorts first, a client with both an Active and a Trial row
        // counts as paid only. A status outside the listed ones falls into no bucket, so the
        // buckets need not add up to ClientCount. ExpiringSoonCount ignores status and counts any
        // end date from now up to, but not including, seven days ahead. The outlet and hub counts
        // are uncorrelated subqueries and do not depend on the client rows.
        var rows = await ReadRowsAsync($"""
SELECT COUNT(*) ClientCount,
 ISNULL(SUM(CASE WHEN c.IsActive=1 THEN 1 ELSE 0 END),0) ActiveClientCount,
 ISNULL(SUM(CASE WHEN s.Status=N'Trial' THEN 1 ELSE 0 END),0) TrialClientCount,
 ISNULL(SUM(CASE WHEN s.Status=N'Active' THEN 1 ELSE 0 END),0) PaidClientCount,
 ISNULL(SUM(CASE WHEN s.Status IN(N'PastDue',N'GracePeriod') THEN 1 ELSE 0 END),0) AtRiskClientCount,
 ISNULL(SUM(CASE WHEN s.Status IS NULL OR s.Status IN(N'Suspended',N'Cancelled',N'Expired') THEN 1 ELSE 0 END),0) InactiveSubscriptionCount,
 ISNULL(SUM(CASE WHEN s.EndsAt>=SYSUTCDATETIME() AND s.EndsAt<DATEADD(day,7,SYSUTCDATETIME()) THEN 1 ELSE 0 END),0) ExpiringSoonCount,
 (SELECT COUNT(*) FROM dbo.Outlets) OutletCount,
 (SELECT COUNT(*) FROM dbo.Outlets WHERE IsActive=1) ActiveOutletCount,
 (SELECT COUNT(*) FROM dbo.OutletHubRegistrations WHERE IsEnabled=1) RegisteredHubCount,
 (SELECT COUNT(*) FROM dbo.OutletHubRegistrations WHERE IsEnabled=1 AND EntitlementExpiresAtUtc>SYSUTCDATETIME() AND LastSeenAtUtc>=DATEADD(minute,-10,SYSUTCDATETIME())) OnlineHubCount,
 (SELECT COUNT(*) FROM dbo.OutletHubRegistrations WHERE IsEnabled=1 AND {operationalSql}) OperationalHubCount,
 (SELECT ISNULL(SUM(PendingUploadCount),0) FROM dbo.OutletHubRegistrations WHERE IsEnabled=1) PendingHubUploadCount,
 (SELECT ISNULL(SUM(FailedOperationCount),0) FROM dbo.OutletHubRegistrations WHERE IsEnabled=1) FailedHubOperationCount
FROM dbo.ClientTenants c
OUTER APPLY
(
 SELECT TOP(1) ts.Status,ts.EndsAt
 FROM dbo.TenantSubscriptions ts
 WHERE ts.ClientTenantId=c.Id
 ORDER BY CASE ts.Status WHEN N'Active' THEN 1 WHEN N'GracePeriod' THEN 2 WHEN N'PastDue' THEN 3 WHEN N'Trial' THEN 4 ELSE 9 END,ts.UpdatedAt DESC,ts.Id DESC
) s;
""", CommandType.Text, reader => new PlatformFleetDashboardDto
        {
            ClientCount = GetInt32(reader, "ClientCount"),
            ActiveClientCount = GetInt32(reader, "ActiveClientCount"),
            TrialClientCount = GetInt32(reader, "TrialClientCount"),
            PaidClientCount = GetInt32(reader, "PaidClientCount"),
            AtRiskClientCount = GetInt32(reader, "AtRiskClientCount"),
            InactiveSubscriptionCount = GetInt32(reader, "InactiveSubscriptionCount"),
            ExpiringSoonCount = GetInt32(reader, "ExpiringSoonCount"),
            OutletCount = GetInt32(reader, "OutletCount"),
            ActiveOutletCount = GetInt32(reader, "ActiveOutletCount"),
            RegisteredHubCount = GetInt32(reader, "RegisteredHubCount"),
            OnlineHubCount = GetInt32(reader, "OnlineHubCount"),
            OperationalHubCount = GetInt32(reader, "OperationalHubCount"),
            PendingHubUploadCount = GetInt64(reader, "PendingHubUploadCount"),
            FailedHubOperationCount = GetInt64(reader, "FailedHubOperationCount")
        }, cancellationToken);
        // This is safe on an empty table because the aggregate query always yields one row.
        return rows.First();
    }

    /// <summary>
    /// Plans are ordered by DisplayOrder, with ties broken by Name. STRING_AGG yields NULL for a
    /// plan that has no included features.
    /// </summary>
    public Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync(CancellationToken cancellationToken = default)
    {
        // Only active plans are listed, as only they can be applied to a client.
        return ReadRowsAsync("""
SELECT p.Code,p.Name,p.Description,p.MonthlyPrice,p.AnnualPrice,p.Currency,p.MaxOutlets,p.MaxUsers,p.MaxDevicesPerOutlet,p.IsActive,p.DisplayOrder,
 (SELECT STRING_AGG(pf.FeatureCode,',') WITHIN GROUP (ORDER BY pf.FeatureCode)
  FROM dbo.SubscriptionPlanFeatures pf WHERE pf.PlanCode=p.Code AND pf.IsIncluded=1) FeatureCodes
FROM dbo.SubscriptionPlans p
WHERE p.IsActive=1
ORDER BY p.DisplayOrder,p.Name;
""", CommandType.Text, reader => new SubscriptionPlanDto
        {
            Code = GetString(reader, "Code"),
            Name = GetString(reader, "Name"),
            Description = GetString(reader, "Description"),
            MonthlyPrice = GetNullableDecimal(reader, "MonthlyPrice"),
            AnnualPrice = GetNullableDecimal(reader, "AnnualPrice"),
            Currency = GetString(reader, "Currency"),
            MaxOutlets = GetInt32(reader, "MaxOutlets"),
            MaxUsers = GetInt32(reader, "MaxUsers"),
            MaxDevicesPerOutlet = GetInt32(reader, "MaxDevicesPerOutlet"),
            IsActive = GetBoolean(reader, "IsActive"),
            DisplayOrder = GetInt32(reader, "DisplayOrder"),
            FeatureCodes = SplitCsv(GetString(reader, "FeatureCodes"))
        }, cancellationToken);
    }

    /// <summary>
    /// Only a super admin may name a tenant; anyone else gets their own. Null comes back when no
    /// tenant is chosen or none has that id. Missing GST columns read as registered, with no GSTIN,
    /// the client name as legal name and HSN not required.
    /// </summary>
    public async Task<ClientTaxProfileDto?> GetClientTaxProfileAsync(int? clientTenantId = null, CancellationToken cancellationToken = default)
    {
        // For anyone but a super admin, the clientTenantId argument is ignored.
        var tenantId = currentUserService.IsSuperAdmin ? clientTenantId : currentUserService.ClientTenantId;
        // Zero and negative ids are treated the same as no tenant chosen.
        if (tenantId is null or <= 0)
        {
            return null;
        }

        // Each fallback is a constant of the same SQL type, so the reader code is the same whether
        // or not the column exists.
        var isGstRegisteredSql = await ClientTenantColumnExistsAsync("IsGstRegistered", cancellationToken) ? "c.IsGstRegistered" : "CAST(1 AS bit)";
        var gstinSql = await ClientTenantColumnExistsAsync("Gstin", cancellationToken) ? "c.Gstin" : "N''";
        // A legal name that is empty after trimming falls back to the client name. For example, '
        // ' reads as c.Name.
        var legalNameSql = await ClientTenantColumnExistsAsync("LegalName", cancellationToken) ? "COALESCE(NULLIF(LTRIM(RTRIM(c.LegalName)),N''),c.Name)" : "c.Name";
        var requireHsnSql = await ClientTenantColumnExistsAsync("RequireHsnForGstBilling", cancellationToken) ? "c.RequireHsnForGstBilling" : "CAST(0 AS bit)";
        // A missing State reads as empty and a missing Country reads as India. Only the fixed
        // fragments above are spliced into the text.
        var rows = await ReadRowsAsync($"""
SELECT c.Id,c.Name,{legalNameSql} LegalName,{isGstRegisteredSql} IsGstRegistered,{gstinSql} Gstin,
 {requireHsnSql} RequireHsnForGstBilling,ISNULL(c.State,N'') State,ISNULL(c.Country,N'India') Country
FROM dbo.ClientTenants c
WHERE c.Id=@ClientTenantId;
""", CommandType.Text, reader => new ClientTaxProfileDto
        {
            ClientTenantId = GetInt32(reader, "Id"),
            Name = GetString(reader, "Name"),
            LegalName = GetString(reader, "LegalName"),
            IsGstRegistered = GetBoolean(reader, "IsGstRegistered"),
            Gstin = GetString(reader, "Gstin"),
            RequireHsnForGstBilling = GetBoolean(reader, "RequireHsnForGstBilling"),
            State = GetString(reader, "State"),
            Country = GetString(reader, "Country")
        }, cancellationToken, ("@ClientTenantId", tenantId.Value));
        // No row for the id gives null rather than an exception.
        return rows.FirstOrDefault();
    }

    public Task<List<PermissionDto>> GetPermissionsAsync(CancellationToken cancellationToken = default)
    {
        return ReadRowsAsync("dbo.usp_OwnerAdmin_GetPermissions", CommandType.StoredProcedure, reader => new PermissionDto
        {
            Id = GetInt32(reader, "Id"),
            Code = GetString(reader, "Code"),
            Name = GetString(reader, "Name"),
            GroupName = GetString(reader, "GroupName"),
            Description = GetString(reader, "Description"),
            DisplayOrder = GetInt32(reader, "DisplayOrder"),
            IsActive = GetBoolean(reader, "IsActive")
        }, cancellationToken);
    }

    public Task<List<RoleDto>> GetRolesAsync(CancellationToken cancellationToken = default)
    {
        return ReadRowsAsync("dbo.usp_OwnerAdmin_GetRoles", CommandType.StoredProcedure, ReadRole, cancellationToken);
    }

    /// <summary>
    /// The role's permission set is replaced by the given codes; unknown codes are ignored.
    /// </summary>
    public async Task<RoleDto> SaveRoleAsync(RoleUpsertDto request, CancellationToken cancellationToken = default)
    {
        // Codes are joined with commas, for example ["A","B"] becomes "A,B". An empty list is sent
        // as an empty string.
        var rows = await ReadRowsAsync("dbo.usp_OwnerAdmin_UpsertRole", CommandType.StoredProcedure, ReadRole, cancellationToken,
            ("@Id", request.Id), ("@Code", request.Code), ("@Name", request.Name), ("@Description", request.Description),
            ("@IsActive", request.IsActive), ("@PermissionCodes", string.Join(",", request.PermissionCodes)));
        return rows.First();
    }

    public Task<List<StaffUserDto>> GetStaffUsersAsync(CancellationToken cancellationToken = default)
    {
        // Staff are listed only within TenantScope.
        return ReadRowsAsync("dbo.usp_OwnerAdmin_GetStaffUsers", CommandType.StoredProcedure, ReadStaffUser, cancellationToken,
            ("@ClientTenantId", TenantScope));
    }

    /// <summary>
    /// A blank password or PIN keeps the stored one; the procedure keeps only hashes.
    /// </summary>
    public async Task<StaffUserDto> SaveStaffUserAsync(StaffUserUpsertDto request, CancellationToken cancellationToken = default)
    {
        // The PIN is trimmed but the password is sent exactly as typed. Outlet ids are sent as a
        // comma list, for example [3,7] becomes "3,7".
        var rows = await ReadRowsAsync("dbo.usp_OwnerAdmin_UpsertStaffUser", CommandType.StoredProcedure, ReadStaffUser, cancellationToken,
            ("@Id", request.Id), ("@FullName", request.FullName), ("@UserName", request.UserName), ("@PhoneNumber", request.PhoneNumber),
            ("@Email", request.Email), ("@Password", string.IsNullOrWhiteSpace(request.Password) ? null : request.Password),
            ("@Pin", string.IsNullOrWhiteSpace(request.Pin) ? null : request.Pin.Trim()), ("@RoleId", request.RoleId),
            ("@IsActive", request.IsActive), ("@OutletIds", string.Join(",", request.OutletIds)), ("@ClientTenantId", TenantScope));
        return rows.First();
    }

    /// <summary>
    /// Deletion is limited to TenantScope, so an id from another tenant is passed with the caller's
    /// scope.
    /// </summary>
    public Task DeleteStaffUserAsync(int id, CancellationToken cancellationToken = default)
    {
        // The procedure also ends the user's sessions and removes their outlet links.
        return ExecuteAsync("dbo.usp_OwnerAdmin_DeleteStaffUser", CommandType.StoredProcedure, cancellationToken,
            ("@Id", id), ("@ClientTenantId", TenantScope));
    }

    public Task<List<ApprovalRuleDto>> GetApprovalRulesAsync(CancellationToken cancellationToken = default)
    {
        return ReadRowsAsync("dbo.usp_OwnerAdmin_GetApprovalRules", CommandType.StoredProcedure, ReadApprovalRule, cancellationToken);
    }

    public async Task<ApprovalRuleDto> SaveApprovalRuleAsync(ApprovalRuleUpsertDto request, CancellationToken cancellationToken = default)
    {
        // Rules are matched by Id or action code; turning approval off clears the approver role.
        var rows = await ReadRowsAsync("dbo.usp_OwnerAdmin_SaveApprovalRule", CommandType.StoredProcedure, ReadApprovalRule, cancellationToken,
            ("@Id", request.Id), ("@ActionCode", request.ActionCode), ("@RequiresApproval", request.RequiresApproval),
            ("@ApproverRoleId", request.ApproverRoleId), ("@IsActive", request.IsActive));
        return rows.First();
    }

    /// <summary>
    /// Issues a six-digit code, valid for ten minutes, for the approvers of the action at the
    /// outlet: active staff holding the rule's approver role there. They see it among the pending
    /// codes. The action must have an active rule that requires approval.
    /// </summary>
    public async Task<ApprovalOtpRequestDto> CreateApprovalOtpAsync(ApprovalOtpCreateDto request, CancellationToken cancellationToken = default)
    {
        // LEFT JOIN keeps the outlet row when no rule matches, so a missing rule reaches the check
        // below instead of looking like a missing outlet. A null TenantScope allows any outlet.
        // The approver names are cut to 500 characters. If no approver qualifies, the summary is
        // empty and the code is still issued.
        var target = (await ReadRowsAsync("""
SELECT o.Name OutletName,o.ClientTenantId,ar.Id RuleId,COALESCE(ar.ActionName,@ActionCode) ActionName,ar.ApproverRoleId,COALESCE(r.Name,N'') ApproverRoleName,
 COALESCE((SELECT LEFT(STRING_AGG(su.FullName,N', ') WITHIN GROUP (ORDER BY su.FullName),500)
  FROM dbo.StaffUsers su JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId=su.Id
  WHERE suo.OutletId=o.Id AND su.IsActive=1 AND su.RoleId=ar.ApproverRoleId),N'') RecipientSummary
FROM dbo.Outlets o
LEFT JOIN dbo.ApprovalRules ar ON ar.ActionCode=@ActionCode AND ar.IsActive=1 AND ar.RequiresApproval=1
LEFT JOIN dbo.Roles r ON r.Id=ar.ApproverRoleId
WHERE o.Id=@OutletId AND (@ClientTenantId IS NULL OR o.ClientTenantId=@ClientTenantId);
""", CommandType.Text, reader => new
        {
            OutletName = GetString(reader, "OutletName"),
            ClientTenantId = GetNullableInt32(reader, "ClientTenantId"),
            RuleId = GetNullableInt32(reader, "RuleId"),
            ActionName = GetString(reader, "ActionName"),
            ApproverRoleId = GetNullableInt32(reader, "ApproverRoleId"),
            ApproverRoleName = GetString(reader, "ApproverRoleName"),
            RecipientSummary = GetString(reader, "RecipientSummary")
        }, cancellationToken, ("@ActionCode", request.ActionCode), ("@OutletId", request.OutletId), ("@ClientTenantId", TenantScope))).FirstOrDefault()
            ?? throw new BusinessRuleException("Selected outlet was not found for this client.", null);
        // This is null when there is no active rule requiring approval, or when the rule has no
        // approver role.
        if (target.ApproverRoleId is null)
        {
            throw new BusinessRuleException("OTP approval is not configured for this action.", null);
        }

        // Expiry uses the database clock, ten minutes from the insert. The upper bound of GetInt32
        // is exclusive and D6 pads with zeros, so 42 becomes "000042". The insert and the select
        // run in one batch, so the returned row is the one just stored.
        var rows = await ReadRowsAsync("""
INSERT INTO dbo.ApprovalOtpRequests(Id,ClientTenantId,ApprovalRuleId,ActionCode,ActionName,ApproverRoleId,ApproverRoleName,OutletId,OutletName,
 BillToken,TableCode,CustomerName,Amount,Reason,OtpCode,RecipientSummary,RequestedByUserId,RequestedByStaffUserId,RequestedByName,ExpiresAt)
VALUES(@Id,@ClientTenantId,@ApprovalRuleId,@ActionCode,@ActionName,@ApproverRoleId,@ApproverRoleName,@OutletId,@OutletName,
 @BillToken,@TableCode,@CustomerName,@Amount,@Reason,@OtpCode,@RecipientSummary,@RequestedByUserId,@RequestedByStaffUserId,@RequestedByName,
 DATEADD(minute,10,SYSUTCDATETIME()));
SELECT Id,ActionCode,ActionName,ApproverRoleName,OutletName,BillToken,CustomerName,Amount,Reason,OtpCode,RecipientSummary,ExpiresAt,CreatedAt
FROM dbo.ApprovalOtpRequests WHERE Id=@Id;
""", CommandType.Text, ReadApprovalOtpRequest, cancellationToken,
            ("@Id", Guid.NewGuid()), ("@ClientTenantId", target.ClientTenantId), ("@ApprovalRuleId", target.RuleId), ("@ActionCode", request.ActionCode.Trim()),
            ("@ActionName", target.ActionName), ("@ApproverRoleId", target.ApproverRoleId), ("@ApproverRoleName", target.ApproverRoleName),
            ("@OutletId", request.OutletId), ("@OutletName", target.OutletName), ("@BillToken", request.BillToken.Trim()),
            ("@TableCode", request.TableCode.Trim()), ("@CustomerName", request.CustomerName.Trim()), ("@Amount", request.Amount),
            ("@Reason", request.Reason.Trim()), ("@OtpCode", RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6")),
            ("@RecipientSummary", target.RecipientSummary), ("@RequestedByUserId", currentUserService.UserId), ("@RequestedByStaffUserId", currentUserService.StaffUserId),
            ("@RequestedByName", currentUserService.DisplayName ?? string.Empty));
        return rows.First();
    }

    /// <summary>
    /// A code is used at most once: the matching, unexpired, unused request is consumed in one
    /// update. Every attempt on a known request is written to the approval audit log, as PIN
    /// approvals are.
    /// </summary>
    public async Task<ApprovalValidationResultDto> ValidateApprovalOtpAsync(ApprovalOtpValidateDto request, CancellationToken cancellationToken = default)
    {
        // The UPDATE checks the code, the expiry and the unused state in a single statement.
        // @@ROWCOUNT is 1 only for the call that consumes the request. A wrong code consumes
        // nothing, so the same request can be tried again. The message checks "already used"
        // before "expired", so a used code that has since expired reports as used. An unknown Id,
        // or one outside the tenant, returns early and writes no audit row. OTP approvals name no
        // staff member, so the audit log records the approver role name and a null staff id.
        var rows = await ReadRowsAsync("""
DECLARE @Now datetime2=SYSUTCDATETIME(),@IsApproved bit=0,@Message nvarchar(250);
UPDATE dbo.ApprovalOtpRequests SET ConsumedAt=@Now
WHERE Id=@Id AND ConsumedAt IS NULL AND ExpiresAt>@Now AND OtpCode=@OtpCode
  AND (@ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId);
IF @@ROWCOUNT=1 SET @IsApproved=1;
SELECT @Message=CASE WHEN @IsApproved=1 THEN N'Approved by OTP.'
 WHEN ConsumedAt IS NOT NULL THEN N'This OTP has already been used.'
 WHEN ExpiresAt<=@Now THEN N'This OTP has expired. Request a new one.'
 ELSE N'Invalid approval OTP.' END
FROM dbo.ApprovalOtpRequests WHERE Id=@Id AND (@ClientTenantId IS NULL OR ClientTenantId=@ClientTenantId);
IF @Message IS NULL
BEGIN
 SELECT CAST(1 AS bit) IsRequired,CAST(0 AS bit) IsApproved,CAST(NULL AS int) ApprovedByStaffUserId,N'' ApprovedByName,N'' ActionName,
  N'OTP request was not found.' Message;
 RETURN;
END;
INSERT INTO dbo.ApprovalAuditLogs(ClientTenantId,ApprovalRuleId,ActionCode,ActionName,IsRequired,IsApproved,ApprovedByStaffUserId,ApprovedByName,
 OutletId,OutletName,BillToken,TableCode,Message,Reason,CreatedAt)
SELECT ClientTenantId,ApprovalRuleId,ActionCode,ActionName,1,@IsApproved,NULL,CASE WHEN @IsApproved=1 THEN ApproverRoleName ELSE N'' END,
 OutletId,OutletName,BillToken,TableCode,@Message,Reason,@Now
FROM dbo.ApprovalOtpRequests WHERE Id=@Id;
SELECT CAST(1 AS bit) IsRequired,@IsApproved IsApproved,CAST(NULL AS int) ApprovedByStaffUserId,
 CASE WHEN @IsApproved=1 THEN ApproverRoleName ELSE N'' END ApprovedByName,ActionName,@Message Message
FROM dbo.ApprovalOtpRequests WHERE Id=@Id;
""", CommandType.Text, ReadApprovalValidation, cancellationToken,
            ("@Id", request.RequestId), ("@OtpCode", request.OtpCode.Trim()), ("@ClientTenantId", TenantScope));
        return rows.First();
    }

    /// <summary>
    /// Unused, unexpired codes in the caller's tenant, newest first. A staff user sees only those
    /// they can approve: their role is the approver role and they work at the outlet. Owners and
    /// super admins see all of them.
    /// </summary>
    public Task<List<ApprovalOtpRequestDto>> GetPendingApprovalOtpsAsync(CancellationToken cancellationToken = default)
    {
        // A null StaffUserId means the caller is not a staff user, so no approver filter applies.
        // A null tenant scope lists codes from every tenant.
        return ReadRowsAsync("""
SELECT q.Id,q.ActionCode,q.ActionName,q.ApproverRoleName,q.OutletName,q.BillToken,q.CustomerName,q.Amount,q.Reason,q.OtpCode,q.RecipientSummary,q.ExpiresAt,q.CreatedAt
FROM dbo.ApprovalOtpRequests q
WHERE q.ConsumedAt IS NULL AND q.ExpiresAt>SYSUTCDATETIME()
  AND (@ClientTenantId IS NULL OR q.ClientTenantId=@ClientTenantId)
  AND (@StaffUserId IS NULL OR EXISTS(
       SELECT 1 FROM dbo.StaffUsers su JOIN dbo.StaffUserOutlets suo ON suo.StaffUserId=su.Id AND suo.OutletId=q.OutletId
       WHERE su.Id=@StaffUserId AND su.IsActive=1 AND su.RoleId=q.ApproverRoleId))
ORDER BY q.CreatedAt DESC;
""", CommandType.Text, ReadApprovalOtpRequest, cancellationToken, ("@ClientTenantId", TenantScope), ("@StaffUserId", currentUserService.StaffUserId));
    }

    /// <summary>
    /// Checks an approver's PIN for the action at the outlet. Every check is written to the
    /// approval audit log, whatever its outcome.
    /// </summary>
    public async Task<ApprovalValidationResultDto> ValidateApprovalAsync(ApprovalValidationRequestDto request, CancellationToken cancellationToken = default)
    {
        // Unlike the OTP, the PIN is passed untrimmed.
        var rows = await ReadRowsAsync("dbo.usp_OwnerAdmin_ValidateApprovalPin", CommandType.StoredProcedure, ReadApprovalValidation, cancellationToken,
            ("@ActionCode", request.ActionCode), ("@Pin", request.Pin), ("@OutletId", request.OutletId), ("@BillToken", request.BillToken),
            ("@TableCode", request.TableCode), ("@Reason", request.Reason), ("@ClientTenantId", TenantScope));
        return rows.First();
    }

    public Task<List<ApprovalAuditLogDto>> GetApprovalAuditLogsAsync(ApprovalAuditFilterDto filter, CancellationToken cancellationToken = default)
    {
        // Take is passed through unchanged.
        return ReadRowsAsync("dbo.usp_OwnerAdmin_GetApprovalAuditLogs", CommandType.StoredProcedure, ReadApprovalAuditLog, cancellationToken,
            ("@ClientTenantId", TenantScope), ("@Take", filter.Take));
    }

    /// <summary>
    /// Shared by GetRolesAsync and SaveRoleAsync, so both procedures must return these columns,
    /// with PermissionCodes as a comma list.
    /// </summary>
    private static RoleDto ReadRole(IDataRecord reader)
    {
        return new RoleDto
        {
            Id = GetInt32(reader, "Id"),
            Code = GetString(reader, "Code"),
            Name = GetString(reader, "Name"),
            Description = GetString(reader, "Description"),
            IsSystem = GetBoolean(reader, "IsSystem"),
            IsActive = GetBoolean(reader, "IsActive"),
            UserCount = GetInt32(reader, "UserCount"),
            PermissionCodes = SplitCsv(GetString(reader, "PermissionCodes"))
        };
    }
}
