/*
 * Lists client tenants for super-admin administration and enriches each one with a per-tenant
 * health snapshot. It first runs a stored procedure and maps each row through ReadClient. If any
 * clients come back, it runs one large SQL statement on the same connection that returns one row
 * per tenant with setup counts, subscription details, hub status and latest activity. It collects
 * those rows by tenant id and then copies them onto the matching client objects. Each reader is
 * disposed before the next command runs, so the two readers are never open on the connection at
 * the same time.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Enums;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
   /// <summary>
   /// Returns one ClientTenantDto per row of the stored procedure, in the order the procedure gives
   /// them. The health fields are filled only for clients whose id also appears in the health
   /// query's result. An empty procedure result returns an empty list without running the health
   /// query.
   /// </summary>
   public async Task<List<ClientTenantDto>> GetClientsAsync(CancellationToken cancellationToken = default)
   {
      // The command is built on the EF context's own connection, not a new one, so it runs
      // alongside any other work the context does on that connection. The await using disposes
      // only the command, not the connection.
      await using var command = _context.Database.GetDbConnection().CreateCommand();
      command.CommandText = "dbo.usp_SuperAdmin_GetClients";
      // Marking the text as a stored procedure makes the provider send it as an RPC call by name,
      // with no parameters passed.
      command.CommandType = CommandType.StoredProcedure;
      // EnsureOpenAsync is called after the command is created but before ExecuteReaderAsync,
      // because executing on a closed connection would throw. The health command later reuses this
      // connection without opening it again.
      await EnsureOpenAsync(cancellationToken);

      var clients = new List<ClientTenantDto>();
      // The reader is scoped to this block so it is closed before the health command executes on
      // the same connection. Moving the health query inside this block would leave two readers
      // open at once on one connection.
      await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
      {
         // ReadClient maps the current row only; the loop advances the reader and checks
         // cancellation on every row.
         while (await reader.ReadAsync(cancellationToken))
            clients.Add(ReadClient(reader));
      }

      // Skipping the health query when no clients were returned saves a round trip for the large
      // aggregate statement. The method then returns the empty list unchanged.
      if (clients.Count > 0)
      {
         // The HSN billing column is added by a later migration. Probe it once so
         // client administration remains available on an unprepared database.
         var hasRequireHsnForGstBilling = await ClientTenantColumnExistsAsync("RequireHsnForGstBilling", cancellationToken);
         // This fragment is spliced into the SELECT list under the alias RequireHsnForGstBilling.
         // When the probe reports the column missing, the statement names only the constant CAST(0
         // AS bit), so every row reads false and the alias and bit type stay the same for the
         // reader below.
         var requireHsnForGstBillingSql = hasRequireHsnForGstBilling ? "c.RequireHsnForGstBilling" : "CAST(0 AS bit)";

         // A second command on the same connection, created only after the first reader has been
         // disposed. It is plain text with no parameters, so the only dynamic part is the fixed
         // fragment chosen above.
         await using var healthCommand = _context.Database.GetDbConnection().CreateCommand();
         // Each OUTER APPLY yields at most one row per tenant, so tenants with no outlets, staff,
         // invoices or subscriptions still appear. Aggregates without GROUP BY always return one
         // row: COUNT gives 0 but SUM gives NULL over no rows, which is why ISNULL wraps the sums.
         // For example, a tenant with no outlets gets OutletCount 0, ActiveOutletCount 0 through
         // ISNULL, and a null FirstOutletCreatedAt. OwnerIsActive is false when no AuthUsers row
         // matches the owner id. LastOwnerLoginAt is the latest AuthSessions CreatedAt for the
         // owner.
         healthCommand.CommandText = @"SELECT c.Id AS ClientTenantId,
       CASE WHEN au.Id IS NULL THEN CAST(0 AS bit) ELSE au.IsActive END AS OwnerIsActive,
       au.CreatedAt AS OwnerCreatedAt,
       ownerLogin.LastOwnerLoginAt,
       ISNULL(outlets.OutletCount, 0) AS OutletCount,
       ISNULL(outlets.ActiveOutletCount, 0) AS ActiveOutletCount,
       outlets.FirstOutletCreatedAt,
       ISNULL(staff.StaffUserCount, 0) AS StaffUserCount,
       ISNULL(staff.ActiveStaffUserCount, 0) AS ActiveStaffUserCount,
       staff.FirstStaffUserCreatedAt,
       ISNULL(menus.MenuCount, 0) AS MenuCount,
       ISNULL(menus.ActiveMenuCount, 0) AS ActiveMenuCount,
       menus.FirstMenuCreatedAt,
       ISNULL(retail.ActiveCategoryCount,0) AS ActiveCategoryCount,
       ISNULL(retail.ActiveProductCount,0) AS ActiveProductCount,
       ISNULL(retail.PricedProductCount,0) AS PricedProductCount,
       ISNULL(retail.HsnMappedProductCount,0) AS HsnMappedProductCount,
       ISNULL(retail.UomConfiguredProductCount,0) AS UomConfiguredProductCount,
       ISNULL(retail.CostedProductCount,0) AS CostedProductCount,
       ISNULL(retail.ReorderConfiguredProductCount,0) AS ReorderConfiguredProductCount,
       ISNULL(retail.CommissionProductCount,0) AS CommissionProductCount,
       ISNULL(retail.StockedProductCount,0) AS StockedProductCount,
       ISNULL(retail.ActiveSupplierCount,0) AS ActiveSupplierCount,
       ISNULL(retail.CompletedGrnCount,0) AS CompletedGrnCount,
       ISNULL(retail.ActiveCustomerCount,0) AS ActiveCustomerCount,
       ISNULL(retail.OperatingExpenseCount,0) AS OperatingExpenseCount,
       ISNULL(retail.VariantProductCount,0) AS VariantProductCount,
       ISNULL(retail.SerialTrackedProductCount,0) AS SerialTrackedProductCount,
       ISNULL(retail.AvailableSerialCount,0) AS AvailableSerialCount,
       ISNULL(retail.BatchTrackedProductCount,0) AS BatchTrackedProductCount,
       ISNULL(retail.ActiveBatchCount,0) AS ActiveBatchCount,
       ISNULL(retail.PrintRouteCount,0) AS PrintRouteCount,
       ISNULL(retail.OnlinePrintBridgeCount,0) AS OnlinePrintBridgeCount,
       ISNULL(hubs.RegisteredHubCount,0) AS RegisteredHubCount,
       ISNULL(hubs.HubCoveredOutletCount,0) AS HubCoveredOutletCount,
       ISNULL(hubs.OperationalHubCount,0) AS OperationalHubCount,
       ISNULL(hubs.OnlineHubCount,0) AS OnlineHubCount,
       ISNULL(hubs.PendingHubUploadCount,0) AS PendingHubUploadCount,
       ISNULL(hubs.FailedHubOperationCount,0) AS FailedHubOperationCount,
       hubs.LastHubSeenAt,
       ISNULL(hubs.HubLastError,N'') AS HubLastError,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'IsGstRegistered') IS NULL THEN CAST(1 AS bit) ELSE c.IsGstRegistered END AS IsGstRegistered,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'Gstin') IS NULL THEN N'' ELSE c.Gstin END AS Gstin,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'LegalName') IS NULL THEN c.Name ELSE c.LegalName END AS LegalName,
       " + requireHsnForGstBillingSql + @" AS RequireHsnForGstBilling,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'BusinessProfileCode') IS NULL THEN N'GENERAL_RETAIL' ELSE c.BusinessProfileCode END AS BusinessProfileCode,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'ProvisioningStatus') IS NULL THEN N'PendingSetup' ELSE c.ProvisioningStatus END AS ProvisioningStatus,
       COALESCE(subscription.Status,
           CASE WHEN COL_LENGTH('dbo.ClientTenants', 'SubscriptionStatus') IS NULL THEN N'Trial' ELSE c.SubscriptionStatus END) AS SubscriptionStatus,
       ISNULL(subscription.PlanCode,N'TRIAL') AS SubscriptionPlanCode,
       ISNULL(subscription.PlanName,N'Free trial') AS SubscriptionPlanName,
       ISNULL(subscription.BillingCycle,N'Trial') AS SubscriptionBillingCycle,
       subscription.EndsAt AS SubscriptionEndsAt,
       subscription.GraceEndsAt AS SubscriptionGraceEndsAt,
       ISNULL(subscription.MaxOutlets,1) AS SubscriptionMaxOutlets,
       ISNULL(subscription.MaxUsers,5) AS SubscriptionMaxUsers,
       ISNULL(subscription.MaxDevicesPerOutlet,2) AS SubscriptionMaxDevicesPerOutlet,
       CASE WHEN COL_LENGTH('dbo.ClientTenants', 'TrialEndsAt') IS NULL THEN NULL ELSE c.TrialEndsAt END AS TrialEndsAt,
       features.EnabledFeatureCodes,
       latestInvoice.LatestInvoiceNumber,
       latestInvoice.LatestInvoiceTotal,
       latestInvoice.LatestInvoiceAt,
       latestInvoice.LatestInvoiceOutletName,
       latestGrn.LatestGrnNumber,
       latestGrn.LatestGrnStatus,
       latestGrn.LatestGrnAt,
       latestGrn.LatestGrnOutletName,
       latestShift.LatestShiftNumber,
       latestShift.LatestShiftStatus,
       latestShift.LatestShiftAt,
       latestShift.LatestShiftOutletName,
       latestApproval.LatestApprovalActionName,
       latestApproval.LatestApprovalIsApproved,
       latestApproval.LatestApprovalAt,
       latestApproval.LatestApprovalOutletName
FROM dbo.ClientTenants c
LEFT JOIN dbo.AuthUsers au ON au.Id = c.OwnerAuthUserId
OUTER APPLY
(
    SELECT STRING_AGG(tf.FeatureCode, ',') WITHIN GROUP (ORDER BY tf.FeatureCode) AS EnabledFeatureCodes
    FROM dbo.TenantFeatures tf
    WHERE tf.ClientTenantId=c.Id AND tf.IsEnabled=1
) features
OUTER APPLY
(
    SELECT MAX(s.CreatedAt) AS LastOwnerLoginAt
    FROM dbo.AuthSessions s
    WHERE s.AuthUserId = c.OwnerAuthUserId
) ownerLogin
OUTER APPLY
(
    SELECT COUNT(1) AS OutletCount,
           SUM(CASE WHEN o.IsActive = 1 THEN 1 ELSE 0 END) AS ActiveOutletCount,
           MIN(o.CreatedAt) AS FirstOutletCreatedAt
    FROM dbo.Outlets o
    WHERE o.ClientTenantId = c.Id
) outlets
OUTER APPLY
(
    SELECT COUNT(1) AS StaffUserCount,
           SUM(CASE WHEN su.IsActive = 1 THEN 1 ELSE 0 END) AS ActiveStaffUserCount,
           MIN(su.CreatedAt) AS FirstStaffUserCreatedAt
    FROM dbo.StaffUsers su
    WHERE su.ClientTenantId = c.Id
) staff
OUTER APPLY
(
    SELECT COUNT(1) AS MenuCount,
           SUM(CASE WHEN m.IsActive = 1 THEN 1 ELSE 0 END) AS ActiveMenuCount,
           MIN(m.CreatedAt) AS FirstMenuCreatedAt
    FROM dbo.Menus m
    INNER JOIN dbo.Outlets o ON o.Id = m.OutletId
    WHERE o.ClientTenantId = c.Id
) menus
OUTER APPLY
(
    SELECT
      (SELECT COUNT(*) FROM dbo.Categories cat JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE cat.ClientTenantId=c.Id AND cat.IsActive=1 AND o.IsActive=1) ActiveCategoryCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1) ActiveProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND (p.SellingPrice>0 OR EXISTS(SELECT 1 FROM dbo.ProductVariants v WHERE v.ProductId=p.Id AND v.IsActive=1 AND v.SellingPrice>0))) PricedProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND NULLIF(LTRIM(RTRIM(p.HsnCode)),N'') IS NOT NULL AND (NULLIF(LTRIM(RTRIM(p.GstType)),N'') IS NOT NULL OR p.TaxRate>0 OR p.CessRate>0)) HsnMappedProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND NULLIF(LTRIM(RTRIM(p.Uom)),N'') IS NOT NULL) UomConfiguredProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND (p.PurchasePrice>0 OR EXISTS(SELECT 1 FROM dbo.ProductVariants v WHERE v.ProductId=p.Id AND v.IsActive=1 AND v.PurchasePrice>0))) CostedProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND (p.ReorderLevel>0 OR EXISTS(SELECT 1 FROM dbo.ProductVariants v WHERE v.ProductId=p.Id AND v.IsActive=1 AND v.ReorderLevel>0))) ReorderConfiguredProductCount,
      (SELECT COUNT(*) FROM dbo.Products p JOIN dbo.Categories cat ON cat.Id=p.CategoryId JOIN dbo.Outlets o ON o.Id=cat.OutletId WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND cat.IsActive=1 AND o.IsActive=1 AND p.SalesCommissionPercent>0) CommissionProductCount,
      (SELECT COUNT(DISTINCT ib.ProductId) FROM dbo.InventoryBalances ib JOIN dbo.Outlets o ON o.Id=ib.OutletId WHERE ib.ClientTenantId=c.Id AND o.IsActive=1 AND ib.Quantity<>0) StockedProductCount,
      (SELECT COUNT(*) FROM dbo.Suppliers s WHERE s.ClientTenantId=c.Id AND s.IsActive=1) ActiveSupplierCount,
      (SELECT COUNT(*) FROM dbo.GoodsReceiptNotes g WHERE g.ClientTenantId=c.Id AND g.Status=N'Completed') CompletedGrnCount,
      (SELECT COUNT(*) FROM dbo.Customers cu WHERE cu.ClientTenantId=c.Id AND cu.IsActive=1) ActiveCustomerCount,
      (SELECT COUNT(*) FROM dbo.OperatingExpenses oe WHERE oe.ClientTenantId=c.Id AND oe.IsDeleted=0) OperatingExpenseCount,
      (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND EXISTS(SELECT 1 FROM dbo.ProductVariants v WHERE v.ProductId=p.Id AND v.IsActive=1)) VariantProductCount,
      (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND p.TrackingMode=N'Serial') SerialTrackedProductCount,
      (SELECT COUNT(*) FROM dbo.ProductSerialItems s WHERE s.ClientTenantId=c.Id AND s.Status=N'Available') AvailableSerialCount,
      (SELECT COUNT(*) FROM dbo.Products p WHERE p.ClientTenantId=c.Id AND p.IsActive=1 AND p.TrackingMode=N'Batch') BatchTrackedProductCount,
      (SELECT COUNT(*) FROM dbo.ProductBatches b WHERE b.ClientTenantId=c.Id AND b.Quantity>b.ReservedQuantity AND (b.ExpiresAt IS NULL OR b.ExpiresAt>=CONVERT(date,SYSUTCDATETIME()))) ActiveBatchCount,
      (SELECT COUNT(*) FROM dbo.PrintRoutes pr JOIN dbo.Outlets o ON o.Id=pr.OutletId WHERE o.ClientTenantId=c.Id AND pr.IsActive=1) PrintRouteCount,
      (SELECT COUNT(*) FROM dbo.PrintBridgeStatuses pb JOIN dbo.Outlets o ON o.Id=pb.OutletId WHERE o.ClientTenantId=c.Id AND pb.IsOnline=1) OnlinePrintBridgeCount
) retail
OUTER APPLY
(
    SELECT TOP (1)
           s.PlanCode,
           ISNULL(p.Name,s.PlanCode) AS PlanName,
           s.Status,
           s.BillingCycle,
           s.EndsAt,
           s.GraceEndsAt,
           s.MaxOutlets,
           s.MaxUsers,
           s.MaxDevicesPerOutlet
    FROM dbo.TenantSubscriptions s
    LEFT JOIN dbo.SubscriptionPlans p ON p.Code=s.PlanCode
    WHERE s.ClientTenantId=c.Id
    ORDER BY CASE WHEN s.Status IN(N'Trial',N'Active',N'PastDue',N'GracePeriod') THEN 0 ELSE 1 END,
             ISNULL(s.UpdatedAt,s.CreatedAt) DESC,
             s.Id DESC
) subscription
OUTER APPLY
(
    SELECT COUNT(CASE WHEN h.IsEnabled=1 THEN 1 END) AS RegisteredHubCount,
           COUNT(DISTINCT CASE WHEN h.IsEnabled=1 AND o.IsActive=1 THEN h.OutletId END) AS HubCoveredOutletCount,
           COUNT(CASE WHEN h.IsEnabled=1 AND h.OperationalDataReady=1 THEN 1 END) AS OperationalHubCount,
           COUNT(CASE WHEN h.IsEnabled=1
                            AND h.EntitlementExpiresAtUtc>SYSUTCDATETIME()
                            AND h.LastSeenAtUtc>=DATEADD(minute,-10,SYSUTCDATETIME())
                      THEN 1 END) AS OnlineHubCount,
           SUM(CASE WHEN h.IsEnabled=1 THEN h.PendingUploadCount ELSE 0 END) AS PendingHubUploadCount,
           SUM(CASE WHEN h.IsEnabled=1 THEN h.FailedOperationCount ELSE 0 END) AS FailedHubOperationCount,
           MAX(CASE WHEN h.IsEnabled=1 THEN h.LastSeenAtUtc END) AS LastHubSeenAt,
           (SELECT TOP (1) h2.LastError
            FROM dbo.OutletHubRegistrations h2
            WHERE h2.ClientTenantId=c.Id AND h2.IsEnabled=1
              AND NULLIF(LTRIM(RTRIM(h2.LastError)),N'') IS NOT NULL
            ORDER BY h2.UpdatedAtUtc DESC,h2.Id DESC) AS HubLastError
    FROM dbo.OutletHubRegistrations h
    INNER JOIN dbo.Outlets o ON o.Id=h.OutletId AND o.ClientTenantId=c.Id
    WHERE h.ClientTenantId=c.Id
) hubs
OUTER APPLY
(
    SELECT TOP (1)
           i.InvoiceNumber AS LatestInvoiceNumber,
           i.GrandTotal AS LatestInvoiceTotal,
           i.CreatedAt AS LatestInvoiceAt,
           o.Name AS LatestInvoiceOutletName
    FROM dbo.Invoices i
    LEFT JOIN dbo.Outlets o ON o.Id = i.OutletId
    WHERE i.ClientTenantId = c.Id
    ORDER BY i.CreatedAt DESC, i.Id DESC
) latestInvoice
OUTER APPLY
(
    SELECT TOP (1)
           g.GrnNumber AS LatestGrnNumber,
           g.Status AS LatestGrnStatus,
           g.CreatedAt AS LatestGrnAt,
           o.Name AS LatestGrnOutletName
    FROM dbo.GoodsReceiptNotes g
    INNER JOIN dbo.Outlets o ON o.Id = g.OutletId
    WHERE g.ClientTenantId = c.Id
    ORDER BY g.CreatedAt DESC, g.Id DESC
) latestGrn
OUTER APPLY
(
    SELECT TOP (1)
           s.ShiftNumber AS LatestShiftNumber,
           s.Status AS LatestShiftStatus,
           s.OpenedAt AS LatestShiftAt,
           o.Name AS LatestShiftOutletName
    FROM dbo.ShiftSessions s
    INNER JOIN dbo.Outlets o ON o.Id = s.OutletId
    WHERE s.ClientTenantId = c.Id
    ORDER BY s.OpenedAt DESC, s.Id DESC
) latestShift
OUTER APPLY
(
    SELECT TOP (1)
           a.ActionName AS LatestApprovalActionName,
           a.IsApproved AS LatestApprovalIsApproved,
           a.CreatedAt AS LatestApprovalAt,
           a.OutletName AS LatestApprovalOutletName
    FROM dbo.ApprovalAuditLogs a
    WHERE a.ClientTenantId = c.Id
    ORDER BY a.CreatedAt DESC, a.Id DESC
) latestApproval
ORDER BY c.Id;";

         // The snapshots are keyed by tenant id so the merge below can match them in constant
         // time. Assigning through the indexer instead of calling Add means a repeated id replaces
         // the earlier entry instead of throwing.
         var healthByTenantId = new Dictionary<int, ClientTenantHealthSnapshot>();
         // The health reader is also block-scoped, so it is closed before the merge loop and
         // before the method returns. The connection it used stays as EnsureOpenAsync left it.
         await using (var healthReader = await healthCommand.ExecuteReaderAsync(cancellationToken))
         {
            while (await healthReader.ReadAsync(cancellationToken))
            {
               // ClientTenantId is the dictionary key and must match the Id that ReadClient puts
               // on each client, or that client's health fields are never filled.
               var tenantId = GetInt32(healthReader, "ClientTenantId");
               // Each field is read by column name, so reordering the SELECT list does not matter,
               // but renaming an alias in the SQL requires the same rename here. Counts are read
               // as 32-bit values, except the two hub sums below.
               healthByTenantId[tenantId] = new ClientTenantHealthSnapshot
               {
                  OwnerIsActive = GetBoolean(healthReader, "OwnerIsActive"),
                  OwnerLinkedAt = GetNullableDateTime(healthReader, "OwnerCreatedAt"),
                  OwnerLastLoginAt = GetNullableDateTime(healthReader, "LastOwnerLoginAt"),
                  OutletCount = GetInt32(healthReader, "OutletCount"),
                  ActiveOutletCount = GetInt32(healthReader, "ActiveOutletCount"),
                  FirstOutletCreatedAt = GetNullableDateTime(healthReader, "FirstOutletCreatedAt"),
                  StaffUserCount = GetInt32(healthReader, "StaffUserCount"),
                  ActiveStaffUserCount = GetInt32(healthReader, "ActiveStaffUserCount"),
                  FirstStaffUserCreatedAt = GetNullableDateTime(healthReader, "FirstStaffUserCreatedAt"),
                  MenuCount = GetInt32(healthReader, "MenuCount"),
                  ActiveMenuCount = GetInt32(healthReader, "ActiveMenuCount"),
                  FirstMenuCreatedAt = GetNullableDateTime(healthReader, "FirstMenuCreatedAt"),
                  ActiveCategoryCount=GetInt32(healthReader,"ActiveCategoryCount"),
                  ActiveProductCount=GetInt32(healthReader,"ActiveProductCount"),
                  PricedProductCount=GetInt32(healthReader,"PricedProductCount"),
                  HsnMappedProductCount=GetInt32(healthReader,"HsnMappedProductCount"),
                  UomConfiguredProductCount=GetInt32(healthReader,"UomConfiguredProductCount"),
                  CostedProductCount=GetInt32(healthReader,"CostedProductCount"),
                  ReorderConfiguredProductCount=GetInt32(healthReader,"ReorderConfiguredProductCount"),
                  CommissionProductCount=GetInt32(healthReader,"CommissionProductCount"),
                  StockedProductCount=GetInt32(healthReader,"StockedProductCount"),
                  ActiveSupplierCount=GetInt32(healthReader,"ActiveSupplierCount"),
                  CompletedGrnCount=GetInt32(healthReader,"CompletedGrnCount"),
                  ActiveCustomerCount=GetInt32(healthReader,"ActiveCustomerCount"),
                  OperatingExpenseCount=GetInt32(healthReader,"OperatingExpenseCount"),
                  VariantProductCount=GetInt32(healthReader,"VariantProductCount"),
                  SerialTrackedProductCount=GetInt32(healthReader,"SerialTrackedProductCount"),
                  AvailableSerialCount=GetInt32(healthReader,"AvailableSerialCount"),
                  BatchTrackedProductCount=GetInt32(healthReader,"BatchTrackedProductCount"),
                  ActiveBatchCount=GetInt32(healthReader,"ActiveBatchCount"),
                  PrintRouteCount=GetInt32(healthReader,"PrintRouteCount"),
                  OnlinePrintBridgeCount=GetInt32(healthReader,"OnlinePrintBridgeCount"),
                  RegisteredHubCount=GetInt32(healthReader,"RegisteredHubCount"),
                  HubCoveredOutletCount=GetInt32(healthReader,"HubCoveredOutletCount"),
                  OperationalHubCount=GetInt32(healthReader,"OperationalHubCount"),
                  OnlineHubCount=GetInt32(healthReader,"OnlineHubCount"),
                  PendingHubUploadCount=GetInt64(healthReader,"PendingHubUploadCount"),
                  FailedHubOperationCount=GetInt64(healthReader,"FailedHubOperationCount"),
                  LastHubSeenAt=GetNullableDateTime(healthReader,"LastHubSeenAt"),
                  HubLastError=GetString(healthReader,"HubLastError"),
                  IsGstRegistered = HasColumn(healthReader, "IsGstRegistered") ? GetBoolean(healthReader, "IsGstRegistered") : true,
                  Gstin = HasColumn(healthReader, "Gstin") ? GetString(healthReader, "Gstin") : string.Empty,
                  LegalName = HasColumn(healthReader, "LegalName") ? GetString(healthReader, "LegalName") : string.Empty,
                  RequireHsnForGstBilling = HasColumn(healthReader, "RequireHsnForGstBilling") && GetBoolean(healthReader, "RequireHsnForGstBilling"),
                  BusinessProfileCode = HasColumn(healthReader, "BusinessProfileCode") ? GetString(healthReader, "BusinessProfileCode") : "GENERAL_RETAIL",
                  ProvisioningStatus = HasColumn(healthReader, "ProvisioningStatus") ? GetString(healthReader, "ProvisioningStatus") : "PendingSetup",
                  SubscriptionStatus = HasColumn(healthReader, "SubscriptionStatus") ? GetString(healthReader, "SubscriptionStatus") : "Trial",
                  SubscriptionPlanCode = HasColumn(healthReader, "SubscriptionPlanCode") ? GetString(healthReader, "SubscriptionPlanCode") : "TRIAL",
                  SubscriptionPlanName = HasColumn(healthReader, "SubscriptionPlanName") ? GetString(healthReader, "SubscriptionPlanName") : "Free trial",
                  SubscriptionBillingCycle = HasColumn(healthReader, "SubscriptionBillingCycle") ? GetString(healthReader, "SubscriptionBillingCycle") : "Trial",
                  SubscriptionEndsAt = HasColumn(healthReader, "SubscriptionEndsAt") ? GetNullableDateTime(healthReader, "SubscriptionEndsAt") : null,
                  SubscriptionGraceEndsAt = HasColumn(healthReader, "SubscriptionGraceEndsAt") ? GetNullableDateTime(healthReader, "SubscriptionGraceEndsAt") : null,
                  SubscriptionMaxOutlets = HasColumn(healthReader, "SubscriptionMaxOutlets") ? GetInt32(healthReader, "SubscriptionMaxOutlets") : 1,
                  SubscriptionMaxUsers = HasColumn(healthReader, "SubscriptionMaxUsers") ? GetInt32(healthReader, "SubscriptionMaxUsers") : 5,
                  SubscriptionMaxDevicesPerOutlet = HasColumn(healthReader, "SubscriptionMaxDevicesPerOutlet") ? GetInt32(healthReader, "SubscriptionMaxDevicesPerOutlet") : 2,
                  TrialEndsAt = HasColumn(healthReader, "TrialEndsAt") ? GetNullableDateTime(healthReader, "TrialEndsAt") : null,
                  EnabledFeatureCodes = HasColumn(healthReader, "EnabledFeatureCodes") ? SplitCsv(GetString(healthReader, "EnabledFeatureCodes")) : [],
                  LatestInvoiceNumber = HasColumn(healthReader, "LatestInvoiceNumber") ? GetString(healthReader, "LatestInvoiceNumber") : string.Empty,
                  LatestInvoiceOutletName = HasColumn(healthReader, "LatestInvoiceOutletName") ? GetString(healthReader, "LatestInvoiceOutletName") : string.Empty,
                  LatestInvoiceTotal = HasColumn(healthReader, "LatestInvoiceTotal") ? GetNullableDecimal(healthReader, "LatestInvoiceTotal") : null,
                  LatestInvoiceAt = HasColumn(healthReader, "LatestInvoiceAt") ? GetNullableDateTime(healthReader, "LatestInvoiceAt") : null,
                  LatestGrnNumber = HasColumn(healthReader, "LatestGrnNumber") ? GetString(healthReader, "LatestGrnNumber") : string.Empty,
                  LatestGrnOutletName = HasColumn(healthReader, "LatestGrnOutletName") ? GetString(healthReader, "LatestGrnOutletName") : string.Empty,
                  LatestGrnStatus = HasColumn(healthReader, "LatestGrnStatus") ? GetString(healthReader, "LatestGrnStatus") : string.Empty,
                  LatestGrnAt = HasColumn(healthReader, "LatestGrnAt") ? GetNullableDateTime(healthReader, "LatestGrnAt") : null,
                  LatestShiftNumber = HasColumn(healthReader, "LatestShiftNumber") ? GetString(healthReader, "LatestShiftNumber") : string.Empty,
                  LatestShiftOutletName = HasColumn(healthReader, "LatestShiftOutletName") ? GetString(healthReader, "LatestShiftOutletName") : string.Empty,
                  LatestShiftStatus = HasColumn(healthReader, "LatestShiftStatus") ? GetString(healthReader, "LatestShiftStatus") : string.Empty,
                  LatestShiftAt = HasColumn(healthReader, "LatestShiftAt") ? GetNullableDateTime(healthReader, "LatestShiftAt") : null,
                  LatestApprovalActionName = HasColumn(healthReader, "LatestApprovalActionName") ? GetString(healthReader, "LatestApprovalActionName") : string.Empty,
                  LatestApprovalOutletName = HasColumn(healthReader, "LatestApprovalOutletName") ? GetString(healthReader, "LatestApprovalOutletName") : string.Empty,
                  LatestApprovalIsApproved = HasColumn(healthReader, "LatestApprovalIsApproved") ? GetNullableBoolean(healthReader, "LatestApprovalIsApproved") : null,
                  LatestApprovalAt = HasColumn(healthReader, "LatestApprovalAt") ? GetNullableDateTime(healthReader, "LatestApprovalAt") : null
               };
            }
         }

         // The merge walks clients in procedure order and fills in health data. Clients and
         // snapshots are joined purely on tenant id.
         foreach (var client in clients)
         {
            // A client with no health row, for example one added between the two queries, is left
            // with whatever values ReadClient gave it, not with zeros.
            if (!healthByTenantId.TryGetValue(client.Id, out var health))
               continue;

            // The snapshot's fields are copied one by one. Adding a new health field takes three
            // matching edits: a SQL alias, a line in the snapshot initializer, and a copy here.
            client.OwnerIsActive = health.OwnerIsActive;
            client.OwnerLinkedAt = health.OwnerLinkedAt;
            client.OwnerLastLoginAt = health.OwnerLastLoginAt;
            client.OutletCount = health.OutletCount;
            client.ActiveOutletCount = health.ActiveOutletCount;
            client.FirstOutletCreatedAt = health.FirstOutletCreatedAt;
            client.StaffUserCount = health.StaffUserCount;
            client.ActiveStaffUserCount = health.ActiveStaffUserCount;
            client.FirstStaffUserCreatedAt = health.FirstStaffUserCreatedAt;
            client.MenuCount = health.MenuCount;
            client.ActiveMenuCount = health.ActiveMenuCount;
            client.FirstMenuCreatedAt = health.FirstMenuCreatedAt;
            // These retail counts come straight from the retail OUTER APPLY and follow its
            // active-product, category and outlet filters described in the query.
            client.ActiveCategoryCount=health.ActiveCategoryCount;
            client.ActiveProductCount=health.ActiveProductCount;
            client.PricedProductCount=health.PricedProductCount;
            client.HsnMappedProductCount=health.HsnMappedProductCount;
            client.UomConfiguredProductCount=health.UomConfiguredProductCount;
            client.CostedProductCount=health.CostedProductCount;
            client.ReorderConfiguredProductCount=health.ReorderConfiguredProductCount;
            client.CommissionProductCount=health.CommissionProductCount;
            client.StockedProductCount=health.StockedProductCount;
            client.ActiveSupplierCount=health.ActiveSupplierCount;
            client.CompletedGrnCount=health.CompletedGrnCount;
            client.ActiveCustomerCount=health.ActiveCustomerCount;
            client.OperatingExpenseCount=health.OperatingExpenseCount;
            client.VariantProductCount=health.VariantProductCount;
            client.SerialTrackedProductCount=health.SerialTrackedProductCount;
            client.AvailableSerialCount=health.AvailableSerialCount;
            client.BatchTrackedProductCount=health.BatchTrackedProductCount;
            client.ActiveBatchCount=health.ActiveBatchCount;
            client.PrintRouteCount=health.PrintRouteCount;
            client.OnlinePrintBridgeCount=health.OnlinePrintBridgeCount;
            // The hub figures reflect only enabled registrations. OnlineHubCount depends on the
            // database clock at query time, so the same data can report fewer online hubs if read
            // a few minutes later.
            client.RegisteredHubCount=health.RegisteredHubCount;
            client.HubCoveredOutletCount=health.HubCoveredOutletCount;
            client.OperationalHubCount=health.OperationalHubCount;
            client.OnlineHubCount=health.OnlineHubCount;
            // The pending upload and failed operation totals were read with GetInt64, so they are
            // 64-bit here while the other counts are 32-bit.
            client.PendingHubUploadCount=health.PendingHubUploadCount;
            client.FailedHubOperationCount=health.FailedHubOperationCount;
            client.LastHubSeenAt=health.LastHubSeenAt;
            client.HubLastError=health.HubLastError;
            // Gstin and IsGstRegistered come from the tenant row, or from the SQL defaults of an
            // empty string and true when those columns are absent.
            client.IsGstRegistered = health.IsGstRegistered;
            client.Gstin = health.Gstin;
            // A null, empty or whitespace-only legal name falls back to the client's Name. For
            // example, a LegalName of "  " yields client.Name, so the legal name field is never
            // shown blank.
            client.LegalName = string.IsNullOrWhiteSpace(health.LegalName) ? client.Name : health.LegalName;
            // This value is false whenever the column probe found no RequireHsnForGstBilling
            // column, because the query then selected the constant bit 0.
            client.RequireHsnForGstBilling = health.RequireHsnForGstBilling;
            client.BusinessProfileCode = health.BusinessProfileCode;
            client.ProvisioningStatus = health.ProvisioningStatus;
            // SubscriptionStatus comes from the chosen subscription row first. Only when a tenant
            // has no subscription row does it fall back to the tenant's own column or 'Trial'.
            client.SubscriptionStatus = health.SubscriptionStatus;
            client.SubscriptionPlanCode = health.SubscriptionPlanCode;
            client.SubscriptionPlanName = health.SubscriptionPlanName;
            client.SubscriptionBillingCycle = health.SubscriptionBillingCycle;
            client.SubscriptionEndsAt = health.SubscriptionEndsAt;
            client.SubscriptionGraceEndsAt = health.SubscriptionGraceEndsAt;
            client.SubscriptionMaxOutlets = health.SubscriptionMaxOutlets;
            client.SubscriptionMaxUsers = health.SubscriptionMaxUsers;
            client.SubscriptionMaxDevicesPerOutlet = health.SubscriptionMaxDevicesPerOutlet;
            client.TrialEndsAt = health.TrialEndsAt;
            // The list produced by SplitCsv is assigned to the client directly, not copied, so the
            // snapshot and the client share the same instance.
            client.EnabledFeatureCodes = health.EnabledFeatureCodes;
            client.LatestInvoiceNumber = health.LatestInvoiceNumber;
            client.LatestInvoiceOutletName = health.LatestInvoiceOutletName;
            // LatestInvoiceTotal and the other latest-activity timestamps stay null when the
            // tenant has no such records, because the matching OUTER APPLY returned no row.
            client.LatestInvoiceTotal = health.LatestInvoiceTotal;
            client.LatestInvoiceAt = health.LatestInvoiceAt;
            client.LatestGrnNumber = health.LatestGrnNumber;
            client.LatestGrnOutletName = health.LatestGrnOutletName;
            client.LatestGrnStatus = health.LatestGrnStatus;
            client.LatestGrnAt = health.LatestGrnAt;
            client.LatestShiftNumber = health.LatestShiftNumber;
            client.LatestShiftOutletName = health.LatestShiftOutletName;
            client.LatestShiftStatus = health.LatestShiftStatus;
            client.LatestShiftAt = health.LatestShiftAt;
            client.LatestApprovalActionName = health.LatestApprovalActionName;
            client.LatestApprovalOutletName = health.LatestApprovalOutletName;
            // LatestApprovalIsApproved is nullable so that "no approvals yet" stays distinct from
            // a rejected approval.
            client.LatestApprovalIsApproved = health.LatestApprovalIsApproved;
            client.LatestApprovalAt = health.LatestApprovalAt;
         }
      }

      // The returned list holds every client from the procedure. Health fields are filled on those
      // that matched a health row.
      return clients;
   }
}
