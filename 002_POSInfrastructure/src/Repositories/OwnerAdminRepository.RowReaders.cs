/*
 * Maps database rows and a settings dictionary into the DTOs returned by the owner admin
 * repository. Each Read method looks up columns by name through shared helpers that turn DBNull
 * into an empty string, zero or null. A column checked with HasColumn gets a fixed default when
 * the result set lacks it. A column read without that check must be present, because
 * IDataRecord.GetOrdinal throws for an unknown name. ReadLoginResult reuses ReadAuthUser on the
 * same row, coupon mapping derives outlet scope, redeemability and a description from a
 * DiscountCoupon entity, and credit policy values are parsed from strings with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using Microsoft.EntityFrameworkCore;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    /// <summary>
    /// Always reads Id, Code, Name, the contact fields, City, State, IsActive, CreatedAt and the
    /// three owner identity columns, so every query feeding this reader must return them. Every
    /// other column is read only when HasColumn reports it. A lighter query can therefore reuse
    /// this reader: absent counts become 0, absent Latest text becomes empty, and absent Latest
    /// dates, amounts and flags become null.
    /// </summary>
    private static ClientTenantDto ReadClient(System.Data.IDataRecord reader)
    {
        // The defaults differ in direction. A missing IsGstRegistered gives true through the
        // !HasColumn || form, while a missing RequireHsnForGstBilling or OwnerIsActive gives
        // false. A missing LegalName falls back to Name. EnabledFeatureCodes is comma-split, so
        // "A, B,,C" becomes ["A","B","C"]. CreatedAt skips the helpers and becomes DateTime's
        // default when it is null.
        return new ClientTenantDto
        {
            Id = GetInt32(reader, "Id"),
            Code = GetString(reader, "Code"),
            Name = GetString(reader, "Name"),
            ContactName = GetString(reader, "ContactName"),
            ContactPhone = GetString(reader, "ContactPhone"),
            ContactEmail = GetString(reader, "ContactEmail"),
            Country = HasColumn(reader, "Country") ? GetString(reader, "Country") : "India",
            City = GetString(reader, "City"),
            State = GetString(reader, "State"),
            IsGstRegistered = !HasColumn(reader, "IsGstRegistered") || GetBoolean(reader, "IsGstRegistered"),
            Gstin = HasColumn(reader, "Gstin") ? GetString(reader, "Gstin") : string.Empty,
            LegalName = HasColumn(reader, "LegalName") ? GetString(reader, "LegalName") : GetString(reader, "Name"),
            RequireHsnForGstBilling = HasColumn(reader, "RequireHsnForGstBilling") && GetBoolean(reader, "RequireHsnForGstBilling"),
            BusinessProfileCode = HasColumn(reader, "BusinessProfileCode") ? GetString(reader, "BusinessProfileCode") : "GENERAL_RETAIL",
            ProvisioningStatus = HasColumn(reader, "ProvisioningStatus") ? GetString(reader, "ProvisioningStatus") : "PendingSetup",
            SubscriptionStatus = HasColumn(reader, "SubscriptionStatus") ? GetString(reader, "SubscriptionStatus") : "Trial",
            TrialEndsAt = HasColumn(reader, "TrialEndsAt") ? GetNullableDateTime(reader, "TrialEndsAt") : null,
            EnabledFeatureCodes = HasColumn(reader, "EnabledFeatureCodes") ? SplitCsv(GetString(reader, "EnabledFeatureCodes")) : [],
            IsActive = GetBoolean(reader, "IsActive"),
            OwnerAuthUserId = GetNullableInt32(reader, "OwnerAuthUserId"),
            OwnerUserName = GetString(reader, "OwnerUserName"),
            OwnerDisplayName = GetString(reader, "OwnerDisplayName"),
            OwnerIsActive = HasColumn(reader, "OwnerIsActive") && GetBoolean(reader, "OwnerIsActive"),
            OwnerLinkedAt = HasColumn(reader, "OwnerLinkedAt") ? GetNullableDateTime(reader, "OwnerLinkedAt") : null,
            OwnerLastLoginAt = HasColumn(reader, "OwnerLastLoginAt") ? GetNullableDateTime(reader, "OwnerLastLoginAt") : null,
            OutletCount = HasColumn(reader, "OutletCount") ? GetInt32(reader, "OutletCount") : 0,
            ActiveOutletCount = HasColumn(reader, "ActiveOutletCount") ? GetInt32(reader, "ActiveOutletCount") : 0,
            StaffUserCount = HasColumn(reader, "StaffUserCount") ? GetInt32(reader, "StaffUserCount") : 0,
            ActiveStaffUserCount = HasColumn(reader, "ActiveStaffUserCount") ? GetInt32(reader, "ActiveStaffUserCount") : 0,
            MenuCount = HasColumn(reader, "MenuCount") ? GetInt32(reader, "MenuCount") : 0,
            ActiveMenuCount = HasColumn(reader, "ActiveMenuCount") ? GetInt32(reader, "ActiveMenuCount") : 0,
            FirstOutletCreatedAt = HasColumn(reader, "FirstOutletCreatedAt") ? GetNullableDateTime(reader, "FirstOutletCreatedAt") : null,
            FirstStaffUserCreatedAt = HasColumn(reader, "FirstStaffUserCreatedAt") ? GetNullableDateTime(reader, "FirstStaffUserCreatedAt") : null,
            FirstMenuCreatedAt = HasColumn(reader, "FirstMenuCreatedAt") ? GetNullableDateTime(reader, "FirstMenuCreatedAt") : null,
            LatestInvoiceNumber = HasColumn(reader, "LatestInvoiceNumber") ? GetString(reader, "LatestInvoiceNumber") : string.Empty,
            LatestInvoiceOutletName = HasColumn(reader, "LatestInvoiceOutletName") ? GetString(reader, "LatestInvoiceOutletName") : string.Empty,
            LatestInvoiceTotal = HasColumn(reader, "LatestInvoiceTotal") ? GetNullableDecimal(reader, "LatestInvoiceTotal") : null,
            LatestInvoiceAt = HasColumn(reader, "LatestInvoiceAt") ? GetNullableDateTime(reader, "LatestInvoiceAt") : null,
            LatestGrnNumber = HasColumn(reader, "LatestGrnNumber") ? GetString(reader, "LatestGrnNumber") : string.Empty,
            LatestGrnOutletName = HasColumn(reader, "LatestGrnOutletName") ? GetString(reader, "LatestGrnOutletName") : string.Empty,
            LatestGrnStatus = HasColumn(reader, "LatestGrnStatus") ? GetString(reader, "LatestGrnStatus") : string.Empty,
            LatestGrnAt = HasColumn(reader, "LatestGrnAt") ? GetNullableDateTime(reader, "LatestGrnAt") : null,
            LatestShiftNumber = HasColumn(reader, "LatestShiftNumber") ? GetString(reader, "LatestShiftNumber") : string.Empty,
            LatestShiftOutletName = HasColumn(reader, "LatestShiftOutletName") ? GetString(reader, "LatestShiftOutletName") : string.Empty,
            LatestShiftStatus = HasColumn(reader, "LatestShiftStatus") ? GetString(reader, "LatestShiftStatus") : string.Empty,
            LatestShiftAt = HasColumn(reader, "LatestShiftAt") ? GetNullableDateTime(reader, "LatestShiftAt") : null,
            LatestApprovalActionName = HasColumn(reader, "LatestApprovalActionName") ? GetString(reader, "LatestApprovalActionName") : string.Empty,
            LatestApprovalOutletName = HasColumn(reader, "LatestApprovalOutletName") ? GetString(reader, "LatestApprovalOutletName") : string.Empty,
            LatestApprovalIsApproved = HasColumn(reader, "LatestApprovalIsApproved") ? GetNullableBoolean(reader, "LatestApprovalIsApproved") : null,
            LatestApprovalAt = HasColumn(reader, "LatestApprovalAt") ? GetNullableDateTime(reader, "LatestApprovalAt") : null,
            CreatedAt = !reader.IsDBNull(reader.GetOrdinal("CreatedAt")) ? reader.GetDateTime(reader.GetOrdinal("CreatedAt")) : default
        };
    }

    /// <summary>
    /// OutletIds arrives as one comma-separated string. SplitCsv trims the entries and drops empty
    /// ones, and int.Parse converts each, so "3, 7" gives [3, 7] and a null or empty column gives
    /// an empty list. A non-integer entry makes int.Parse throw FormatException. OutletNames stays
    /// the raw string. UserName and HasPassword are optional and fall back to empty and false.
    /// </summary>
    private static StaffUserDto ReadStaffUser(System.Data.IDataRecord reader)
    {
        return new StaffUserDto
        {
            Id = GetInt32(reader, "Id"),
            FullName = GetString(reader, "FullName"),
            UserName = HasColumn(reader, "UserName") ? GetString(reader, "UserName") : string.Empty,
            PhoneNumber = GetString(reader, "PhoneNumber"),
            Email = GetString(reader, "Email"),
            RoleId = GetInt32(reader, "RoleId"),
            RoleName = GetString(reader, "RoleName"),
            IsActive = GetBoolean(reader, "IsActive"),
            HasPin = GetBoolean(reader, "HasPin"),
            HasPassword = HasColumn(reader, "HasPassword") && GetBoolean(reader, "HasPassword"),
            OutletIds = SplitCsv(GetString(reader, "OutletIds")).Select(int.Parse).ToList(),
            OutletNames = GetString(reader, "OutletNames")
        };
    }

    /// <summary>
    /// Every column here is required. ApproverRoleId goes through GetNullableInt32, so a rule with
    /// no approver role keeps null instead of the 0 that GetInt32 would give.
    /// </summary>
    private static ApprovalRuleDto ReadApprovalRule(System.Data.IDataRecord reader)
    {
        return new ApprovalRuleDto
        {
            Id = GetInt32(reader, "Id"),
            ActionCode = GetString(reader, "ActionCode"),
            ActionName = GetString(reader, "ActionName"),
            GroupName = GetString(reader, "GroupName"),
            Description = GetString(reader, "Description"),
            RequiresApproval = GetBoolean(reader, "RequiresApproval"),
            ApproverRoleId = GetNullableInt32(reader, "ApproverRoleId"),
            ApproverRoleName = GetString(reader, "ApproverRoleName"),
            MinimumPermissionCode = GetString(reader, "MinimumPermissionCode"),
            IsActive = GetBoolean(reader, "IsActive"),
            DisplayOrder = GetInt32(reader, "DisplayOrder")
        };
    }

    /// <summary>
    /// Maps one result row of an approval check. ApprovedByStaffUserId stays null when no approver
    /// is recorded, and the text columns become empty strings when they are null.
    /// </summary>
    private static ApprovalValidationResultDto ReadApprovalValidation(System.Data.IDataRecord reader)
    {
        return new ApprovalValidationResultDto
        {
            IsRequired = GetBoolean(reader, "IsRequired"),
            IsApproved = GetBoolean(reader, "IsApproved"),
            ApprovedByStaffUserId = GetNullableInt32(reader, "ApprovedByStaffUserId"),
            ApprovedByName = GetString(reader, "ApprovedByName"),
            ActionName = GetString(reader, "ActionName"),
            Message = GetString(reader, "Message")
        };
    }

    /// <summary>
    /// Id is read with GetGuid and no DBNull check, so the row must carry a non-null identifier. A
    /// null Amount becomes 0 through GetDecimal, and the two timestamps go through the GetDateTime
    /// helper.
    /// </summary>
    private static ApprovalOtpRequestDto ReadApprovalOtpRequest(System.Data.IDataRecord reader)
    {
        return new ApprovalOtpRequestDto
        {
            Id = reader.GetGuid(reader.GetOrdinal("Id")),
            ActionCode = GetString(reader, "ActionCode"),
            ActionName = GetString(reader, "ActionName"),
            ApproverRoleName = GetString(reader, "ApproverRoleName"),
            OutletName = GetString(reader, "OutletName"),
            BillToken = GetString(reader, "BillToken"),
            CustomerName = GetString(reader, "CustomerName"),
            Amount = GetDecimal(reader, "Amount"),
            Reason = GetString(reader, "Reason"),
            OtpCode = GetString(reader, "OtpCode"),
            RecipientSummary = GetString(reader, "RecipientSummary"),
            ExpiresAt = GetDateTime(reader, "ExpiresAt"),
            CreatedAt = GetDateTime(reader, "CreatedAt")
        };
    }

    /// <summary>
    /// Id is read as a 64-bit value straight from the reader, without a null check. OutletId and
    /// ApprovedByStaffUserId stay nullable so that log entries without an outlet or approver keep
    /// null. A null CreatedAt becomes DateTime's default.
    /// </summary>
    private static ApprovalAuditLogDto ReadApprovalAuditLog(System.Data.IDataRecord reader)
    {
        return new ApprovalAuditLogDto
        {
            Id = reader.GetInt64(reader.GetOrdinal("Id")),
            ActionCode = GetString(reader, "ActionCode"),
            ActionName = GetString(reader, "ActionName"),
            IsRequired = GetBoolean(reader, "IsRequired"),
            IsApproved = GetBoolean(reader, "IsApproved"),
            ApprovedByStaffUserId = GetNullableInt32(reader, "ApprovedByStaffUserId"),
            ApprovedByName = GetString(reader, "ApprovedByName"),
            OutletId = GetNullableInt32(reader, "OutletId"),
            OutletName = GetString(reader, "OutletName"),
            BillToken = GetString(reader, "BillToken"),
            TableCode = GetString(reader, "TableCode"),
            Message = GetString(reader, "Message"),
            Reason = GetString(reader, "Reason"),
            CreatedAt = !reader.IsDBNull(reader.GetOrdinal("CreatedAt")) ? reader.GetDateTime(reader.GetOrdinal("CreatedAt")) : default
        };
    }

    /// <summary>
    /// The Show flags and text columns are required. DefaultPaperProfile is the only optional
    /// column and defaults to "Thermal80" when the result set lacks it.
    /// </summary>
    private static ReceiptTemplateSettingsDto ReadReceiptTemplateSettings(System.Data.IDataRecord reader)
    {
        return new ReceiptTemplateSettingsDto
        {
            BusinessName = GetString(reader, "BusinessName"),
            AddressLine1 = GetString(reader, "AddressLine1"),
            AddressLine2 = GetString(reader, "AddressLine2"),
            PhoneNumber = GetString(reader, "PhoneNumber"),
            TaxNumberLabel = GetString(reader, "TaxNumberLabel"),
            TaxNumber = GetString(reader, "TaxNumber"),
            FooterText = GetString(reader, "FooterText"),
            ShowOutletName = GetBoolean(reader, "ShowOutletName"),
            ShowCustomerName = GetBoolean(reader, "ShowCustomerName"),
            ShowServiceMode = GetBoolean(reader, "ShowServiceMode"),
            ShowPaymentDetails = GetBoolean(reader, "ShowPaymentDetails"),
            ShowReprintLabel = GetBoolean(reader, "ShowReprintLabel"),
            DefaultPaperProfile = HasColumn(reader, "DefaultPaperProfile") ? GetString(reader, "DefaultPaperProfile") : "Thermal80"
        };
    }

    /// <summary>
    /// Both counters are read with GetInt64, so values beyond the int range survive, and null reads
    /// as 0. The date-token columns are optional and default to empty. InvoicePreview and
    /// KotPreview are copied as the row supplies them, and no number formatting happens here.
    /// </summary>
    private static InvoiceSeriesSettingsDto ReadInvoiceSeriesSettings(System.Data.IDataRecord reader)
    {
        return new InvoiceSeriesSettingsDto
        {
            Id = GetInt32(reader, "Id"),
            OutletId = GetInt32(reader, "OutletId"),
            OutletName = GetString(reader, "OutletName"),
            OutletCode = GetString(reader, "OutletCode"),
            InvoicePrefix = GetString(reader, "InvoicePrefix"),
            InvoiceDateToken = HasColumn(reader, "InvoiceDateToken") ? GetString(reader, "InvoiceDateToken") : string.Empty,
            NextInvoiceNumber = GetInt64(reader, "NextInvoiceNumber"),
            InvoicePadding = GetInt32(reader, "InvoicePadding"),
            KotPrefix = GetString(reader, "KotPrefix"),
            KotDateToken = HasColumn(reader, "KotDateToken") ? GetString(reader, "KotDateToken") : string.Empty,
            NextKotNumber = GetInt64(reader, "NextKotNumber"),
            KotPadding = GetInt32(reader, "KotPadding"),
            ResetFrequency = GetString(reader, "ResetFrequency"),
            IsActive = GetBoolean(reader, "IsActive"),
            InvoicePreview = GetString(reader, "InvoicePreview"),
            KotPreview = GetString(reader, "KotPreview")
        };
    }

    /// <summary>
    /// ProductCount is optional and defaults to 0. UpdatedAt must exist as a column, but a null
    /// value becomes DateTime's default.
    /// </summary>
    private static TaxRuleDto ReadTaxRule(System.Data.IDataRecord reader)
    {
        return new TaxRuleDto
        {
            Id = GetInt32(reader, "Id"),
            Name = GetString(reader, "Name"),
            GstType = GetString(reader, "GstType"),
            GstPercent = GetDecimal(reader, "GstPercent"),
            CessPercent = GetDecimal(reader, "CessPercent"),
            IsDefault = GetBoolean(reader, "IsDefault"),
            IsActive = GetBoolean(reader, "IsActive"),
            ProductCount = HasColumn(reader, "ProductCount") ? GetInt32(reader, "ProductCount") : 0,
            UpdatedAt = !reader.IsDBNull(reader.GetOrdinal("UpdatedAt")) ? reader.GetDateTime(reader.GetOrdinal("UpdatedAt")) : default
        };
    }

    /// <summary>
    /// Maps a coupon entity to its DTO, adds a computed redeemable flag and a readable summary, and
    /// passes quotedDiscount through unchanged (0 when the caller has no quote). The Customer,
    /// Category, Product and Outlet navigations give empty or fallback names when they are not
    /// loaded.
    /// </summary>
    private static DiscountCouponDto ToDiscountCouponDto(DiscountCoupon coupon, decimal quotedDiscount = 0m)
    {
        // Captures the time once so the start and expiry checks use the same instant. The stored
        // StartsAt and ExpiresAt are compared against a UTC clock.
        var now = DateTime.UtcNow;
        // All four conditions must hold, and a null limit means no limit. ExpiresAt is inclusive,
        // and the redemption cap is exclusive: with MaxRedemptions 50, RedeemedCount 49 is
        // redeemable but 50 is not. Per-customer limits, first-order rules, active days and time
        // windows are not checked here.
        var isCurrentlyRedeemable = coupon.IsActive
            && coupon.StartsAt <= now
            && (!coupon.ExpiresAt.HasValue || coupon.ExpiresAt.Value >= now)
            && (!coupon.MaxRedemptions.HasValue || coupon.RedeemedCount < coupon.MaxRedemptions.Value);

        // The 0.## format drops trailing zeros, so Value 10.00 prints as "10" and 12.5 prints as
        // "12.5". A percent sign is added only when DiscountType matches "Percent" ignoring case.
        var valueText = coupon.DiscountType.Equals("Percent", StringComparison.OrdinalIgnoreCase)
            ? $"{coupon.Value:0.##}%"
            : $"{coupon.Value:0.##}";
        var capText = coupon.MaximumDiscount.HasValue
            ? $", cap {coupon.MaximumDiscount.Value:0.##}"
            : string.Empty;
        var minSubtotalText = coupon.MinimumSubtotal > 0m
            ? $", min bill {coupon.MinimumSubtotal:0.##}"
            : string.Empty;
        var limitText = coupon.MaxRedemptions.HasValue
            ? $", {coupon.RedeemedCount}/{coupon.MaxRedemptions.Value} used"
            : string.Empty;
        // A per-customer count takes precedence. SingleUsePerCustomer is mentioned only when
        // MaxRedemptionsPerCustomer is null.
        var customerLimitText = coupon.MaxRedemptionsPerCustomer.HasValue
            ? $", max {coupon.MaxRedemptionsPerCustomer.Value} per customer"
            : coupon.SingleUsePerCustomer
                ? ", single use per customer"
                : string.Empty;

        // For a Percent coupon with Value 10, cap 100, minimum 500, 3 of 50 used and single use,
        // the Description is "10% percent discount, cap 100, min bill 500, 3/50 used, single use
        // per customer". A Flat coupon with Value 25 and no extras gives "25 flat discount".
        return new DiscountCouponDto
        {
            Id = coupon.Id,
            OutletId = coupon.OutletId,
            OutletIds = CouponOutletIds(coupon).ToList(),
            OutletIdsCsv = coupon.OutletIdsCsv,
            OutletName = CouponOutletLabel(coupon),
            CustomerId = coupon.CustomerId,
            CustomerName = coupon.Customer?.Name ?? string.Empty,
            CustomerPhone = coupon.CustomerPhone,
            CategoryId = coupon.CategoryId,
            CategoryName = coupon.Category?.Name ?? string.Empty,
            ProductId = coupon.ProductId,
            ProductName = coupon.Product?.Name ?? string.Empty,
            Code = coupon.Code,
            Name = coupon.Name,
            DiscountType = coupon.DiscountType,
            Value = coupon.Value,
            MaximumDiscount = coupon.MaximumDiscount,
            MinimumSubtotal = coupon.MinimumSubtotal,
            MaxRedemptions = coupon.MaxRedemptions,
            RedeemedCount = coupon.RedeemedCount,
            MaxRedemptionsPerCustomer = coupon.MaxRedemptionsPerCustomer,
            FirstOrderOnly = coupon.FirstOrderOnly,
            SingleUsePerCustomer = coupon.SingleUsePerCustomer,
            ApprovalThresholdAmount = coupon.ApprovalThresholdAmount,
            ApprovalThresholdPercent = coupon.ApprovalThresholdPercent,
            ActiveDaysCsv = coupon.ActiveDaysCsv,
            ActiveStartTime = coupon.ActiveStartTime,
            ActiveEndTime = coupon.ActiveEndTime,
            StartsAt = coupon.StartsAt,
            ExpiresAt = coupon.ExpiresAt,
            IsActive = coupon.IsActive,
            IsCurrentlyRedeemable = isCurrentlyRedeemable,
            QuotedDiscount = quotedDiscount,
            Description = $"{valueText} {coupon.DiscountType.ToLowerInvariant()} discount{capText}{minSubtotalText}{limitText}{customerLimitText}"
        };
    }

    /// <summary>
    /// Drops null input, non-positive ids and duplicates, then sorts ascending: [3, 0, 3, -1, 1]
    /// becomes [1, 3], and null becomes an empty list.
    /// </summary>
    private static List<int> NormalizeOutletIds(IEnumerable<int>? outletIds)
    {
        return (outletIds ?? [])
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();
    }

    /// <summary>
    /// Yields the outlet scope lazily from two sources. First come the positive integers parsed
    /// from OutletIdsCsv; entries that fail to parse or are zero or negative are skipped, so "2, x,
    /// -4, 5" yields 2 and 5.
    /// </summary>
    private static IEnumerable<int> CouponOutletIds(DiscountCoupon coupon)
    {
        if (!string.IsNullOrWhiteSpace(coupon.OutletIdsCsv))
        {
            foreach (var value in coupon.OutletIdsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(value, out var outletId) && outletId > 0)
                {
                    yield return outletId;
                }
            }
        }

        // The single OutletId is yielded after the CSV entries. An id present in both sources is
        // yielded twice, so the label applies Distinct before counting.
        if (coupon.OutletId.HasValue)
        {
            yield return coupon.OutletId.Value;
        }
    }

    /// <summary>
    /// Describes a coupon's outlet scope. With no ids at all the coupon is labelled as applying to
    /// all outlets, one distinct id gives that outlet's name, and more gives a count, for example
    /// "3 outlets".
    /// </summary>
    private static string CouponOutletLabel(DiscountCoupon coupon)
    {
        var outletIds = CouponOutletIds(coupon).Distinct().ToList();
        if (outletIds.Count == 0)
        {
            return "All outlets";
        }

        if (outletIds.Count == 1)
        {
            // The name comes from the Outlet navigation when it is loaded; otherwise the id is
            // shown, as in "Outlet 7".
            return coupon.Outlet?.Name ?? $"Outlet {outletIds[0]}";
        }

        return $"{outletIds.Count} outlets";
    }

    /// <summary>
    /// OutletId is nullable, so a route can carry no outlet. The columns checked with HasColumn get
    /// the fixed defaults shown when the result set lacks them, and the other columns must be
    /// present.
    /// </summary>
    private static PrintRouteDto ReadPrintRoute(System.Data.IDataRecord reader)
    {
        return new PrintRouteDto
        {
            Id = GetInt32(reader, "Id"),
            OutletId = GetNullableInt32(reader, "OutletId"),
            OutletName = GetString(reader, "OutletName"),
            RouteName = GetString(reader, "RouteName"),
            PrintType = GetString(reader, "PrintType"),
            ServiceMode = HasColumn(reader, "ServiceMode") ? GetString(reader, "ServiceMode") : "All",
            StationName = HasColumn(reader, "StationName") ? GetString(reader, "StationName") : string.Empty,
            CounterName = HasColumn(reader, "CounterName") ? GetString(reader, "CounterName") : string.Empty,
            CategoryIdsCsv = HasColumn(reader, "CategoryIdsCsv") ? GetString(reader, "CategoryIdsCsv") : string.Empty,
            DeviceAlias = HasColumn(reader, "DeviceAlias") ? GetString(reader, "DeviceAlias") : string.Empty,
            PrinterName = GetString(reader, "PrinterName"),
            ConnectionType = GetString(reader, "ConnectionType"),
            Address = GetString(reader, "Address"),
            Copies = GetInt32(reader, "Copies"),
            PaperProfile = HasColumn(reader, "PaperProfile") ? GetString(reader, "PaperProfile") : "Thermal80",
            PrintTemplate = HasColumn(reader, "PrintTemplate") ? GetString(reader, "PrintTemplate") : "Standard",
            PrintDensity = HasColumn(reader, "PrintDensity") ? GetInt32(reader, "PrintDensity") : 3,
            FontScale = HasColumn(reader, "FontScale") ? GetInt32(reader, "FontScale") : 100,
            LineWidthChars = HasColumn(reader, "LineWidthChars") ? GetInt32(reader, "LineWidthChars") : 32,
            SafeWidthMm = HasColumn(reader, "SafeWidthMm") ? GetInt32(reader, "SafeWidthMm") : 0,
            IsDefault = GetBoolean(reader, "IsDefault"),
            IsActive = GetBoolean(reader, "IsActive")
        };
    }

    /// <summary>
    /// Maps one login row. ExpiresAt becomes DateTime's default when null, and User is built only
    /// on success.
    /// </summary>
    private static LoginResultDto ReadLoginResult(System.Data.IDataRecord reader)
    {
        // Read first because it decides whether ReadAuthUser runs. On a failed login the user
        // columns are not read at all, so their content cannot break the mapping.
        var isSuccess = GetBoolean(reader, "IsSuccess");

        return new LoginResultDto
        {
            IsSuccess = isSuccess,
            Message = GetString(reader, "Message"),
            ExpiresAt = !reader.IsDBNull(reader.GetOrdinal("ExpiresAt")) ? reader.GetDateTime(reader.GetOrdinal("ExpiresAt")) : default,
            User = isSuccess ? ReadAuthUser(reader) : null
        };
    }

    /// <summary>
    /// Reads the user from the same row as the login result. OutletIds is parsed like staff outlet
    /// ids, "4,9" gives [4, 9], and a non-integer entry throws. PermissionCodes stays as trimmed
    /// strings, and ClientTenantId is null when the column is absent or null.
    /// </summary>
    private static AuthUserDto ReadAuthUser(System.Data.IDataRecord reader)
    {
        return new AuthUserDto
        {
            UserId = GetInt32(reader, "UserId"),
            StaffUserId = GetNullableInt32(reader, "StaffUserId"),
            ClientTenantId = HasColumn(reader, "ClientTenantId") ? GetNullableInt32(reader, "ClientTenantId") : null,
            UserName = GetString(reader, "UserName"),
            DisplayName = GetString(reader, "DisplayName"),
            RoleCode = GetString(reader, "RoleCode"),
            RoleName = GetString(reader, "RoleName"),
            UserType = GetString(reader, "UserType"),
            OutletIds = SplitCsv(GetString(reader, "OutletIds")).Select(int.Parse).ToList(),
            PermissionCodes = SplitCsv(GetString(reader, "PermissionCodes"))
        };
    }

    /// <summary>
    /// Each setting is looked up by its key constant and falls back on its own when missing or
    /// unparsable. An empty dictionary gives mobile required, approval required, reason not
    /// required and a maximum of 0.
    /// </summary>
    private static CreditPolicySettingsDto ReadCreditPolicySettings(
        IReadOnlyDictionary<string, string> values)
    {
        return new CreditPolicySettingsDto
        {
            RequireCustomerMobile = ReadSettingBool(values, CreditPolicyRequireCustomerMobileKey, fallback: true),
            RequireApproval = ReadSettingBool(values, CreditPolicyRequireApprovalKey, fallback: true),
            RequireReason = ReadSettingBool(values, CreditPolicyRequireReasonKey, fallback: false),
            MaxCreditAmount = ReadSettingDecimal(values, CreditPolicyMaxAmountKey, fallback: 0m)
        };
    }

    /// <summary>
    /// bool.TryParse accepts only "true" or "false", ignoring case and surrounding spaces. "1",
    /// "yes" or a missing key return the fallback.
    /// </summary>
    private static bool ReadSettingBool(
        IReadOnlyDictionary<string, string> values,
        string key,
        bool fallback)
    {
        return values.TryGetValue(key, out var raw)
            && bool.TryParse(raw, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Number, so "1,500.50" reads as 1500.50.
    /// Negative values clamp to 0, as in "-20" to 0, while an unparsable value returns the fallback
    /// unchanged.
    /// </summary>
    private static decimal ReadSettingDecimal(
        IReadOnlyDictionary<string, string> values,
        string key,
        decimal fallback)
    {
        return values.TryGetValue(key, out var raw)
            && decimal.TryParse(
                raw,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var value)
            ? Math.Max(0m, value)
            : fallback;
    }

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones: " a , ,b " gives ["a","b"]. The
    /// input must not be null; GetString never returns null, which is why callers pass its result.
    /// </summary>
    private static List<string> SplitCsv(string value)
    {
        return value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    /// <summary>
    /// Internal so other code in the assembly can share it. A DBNull value becomes an empty string,
    /// so callers never receive null text.
    /// </summary>
    internal static string GetString(System.Data.IDataRecord reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
    }

    /// <summary>
    /// Converts through GetValue and Convert.ToInt32 rather than reader.GetInt32, so smallint,
    /// bigint or decimal columns also map. A decimal 2.5 rounds to even and gives 2, and a bigint
    /// above int range throws OverflowException. DBNull gives 0.
    /// </summary>
    internal static int GetInt32(System.Data.IDataRecord reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
    }

    /// <summary>
    /// Same conversion approach as GetInt32, but 64-bit; DBNull gives 0.
    /// </summary>
    private static long GetInt64(System.Data.IDataRecord reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal));
    }

    /// <summary>
    /// Keeps DBNull as null rather than 0, which lets callers tell a missing reference apart from
    /// an id of zero.
    /// </summary>
    internal static int? GetNullableInt32(System.Data.IDataRecord reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal));
    }

    /// <summary>
    /// Converts any numeric column type with Convert.ToDecimal, and DBNull gives 0.
    /// </summary>
    private static decimal GetDecimal(System.Data.IDataRecord reader, string name)
    {
        var ordinal = reader.GetOrdinal(name);
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToDecimal(reader.GetValue(ordinal));
    }
}
