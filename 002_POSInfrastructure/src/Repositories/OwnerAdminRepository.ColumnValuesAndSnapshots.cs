/*
 * Reads typed values out of data-reader rows, decides whether a menu is live at a given moment,
 * and defines the row shapes that tenant and outlet health data are read into. Each column helper
 * looks up its column by name, maps a database null to null, a default or false, and otherwise
 * converts the raw value with Convert. IsMenuLiveNow applies its checks in a fixed order (active
 * flag, date window, day list, time window) and returns false at the first one that fails. The two
 * snapshot classes are private, init-only containers whose initializers apply whenever a property
 * is not set.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using System.Data;

namespace POS.Infrastructure.Repositories
{
    public partial class OwnerAdminRepository : IOwnerAdminRepository
    {
        /// <summary>
        /// GetOrdinal fails for a column the row does not have, so HasColumn can be used to test
        /// first; Convert.ToDecimal accepts any numeric or convertible column type, not only SQL
        /// decimal.
        /// </summary>
        private static decimal? GetNullableDecimal(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : Convert.ToDecimal(reader.GetValue(ordinal));
        }

        /// <summary>
        /// A null column yields default(DateTime), which is DateTime.MinValue, so a null cannot be
        /// told apart from a stored minimum date; the overload below lets the caller choose the
        /// value instead.
        /// </summary>
        internal static DateTime GetDateTime(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? default : Convert.ToDateTime(reader.GetValue(ordinal));
        }

        private static DateTime GetDateTime(IDataRecord reader, string name, DateTime fallback)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? fallback : Convert.ToDateTime(reader.GetValue(ordinal));
        }

        /// <summary>
        /// Null reads as false, so null and false look the same here; GetNullableBoolean keeps the
        /// difference.
        /// </summary>
        internal static bool GetBoolean(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return !reader.IsDBNull(ordinal) && Convert.ToBoolean(reader.GetValue(ordinal));
        }

        private static bool? GetNullableBoolean(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : Convert.ToBoolean(reader.GetValue(ordinal));
        }

        private static DateTime? GetNullableDateTime(IDataRecord reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? null : Convert.ToDateTime(reader.GetValue(ordinal));
        }

        /// <summary>
        /// Linear, case-insensitive scan over every column name; a row with zero fields returns
        /// false.
        /// </summary>
        private static bool HasColumn(IDataRecord reader, string name)
        {
            for (var index = 0; index < reader.FieldCount; index++)
            {
                if (string.Equals(reader.GetName(index), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Example: active, no dates, days "MON", start "22:00", end "02:00". Monday at 23:30 is
        /// live. Monday at 03:00 is not. Tuesday at 01:00 is also not live, because the day check
        /// uses today's code and does not credit the window that began on Monday.
        /// </summary>
        private static bool IsMenuLiveNow(
            bool isActive,
            DateTime? activeFrom,
            DateTime? activeTo,
            string? activeDaysCsv,
            string? activeStartTime,
            string? activeEndTime,
            DateTime today,
            string currentDayCode,
            TimeSpan currentTime)
        {
            if (!isActive)
            {
                return false;
            }

            // Only the date parts of the bounds are compared, and both bounds are inclusive: a
            // menu ending on today's date stays live for all of today.
            if (activeFrom.HasValue && activeFrom.Value.Date > today)
            {
                return false;
            }

            if (activeTo.HasValue && activeTo.Value.Date < today)
            {
                return false;
            }

            // When SplitCsv yields no entries, every day is allowed; otherwise currentDayCode must
            // match one entry, ignoring case.
            var allowedDays = SplitCsv(activeDaysCsv ?? string.Empty);
            if (allowedDays.Count > 0 && !allowedDays.Contains(currentDayCode, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            // A null, empty or unparseable time string makes TryParse return false, so it counts
            // as an absent bound.
            var hasStart = TimeSpan.TryParse(activeStartTime, out var startTime);
            var hasEnd = TimeSpan.TryParse(activeEndTime, out var endTime);

            if (!hasStart && !hasEnd)
            {
                return true;
            }

            // A single bound is not enforced: a start without an end, or an end without a start,
            // leaves the menu live all day.
            if (!hasStart || !hasEnd)
            {
                return true;
            }

            // Equal bounds, such as 00:00 to 00:00, are read as the whole day rather than an empty
            // window.
            if (startTime == endTime)
            {
                return true;
            }

            // Both ends are inclusive. When start is after end, the window crosses midnight, and
            // any time at or after start, or at or before end, matches. For 22:00 to 02:00, 23:00
            // and 01:30 match and 12:00 does not.
            return startTime < endTime
                ? currentTime >= startTime && currentTime <= endTime
                : currentTime >= startTime || currentTime <= endTime;
        }

        /// <summary>
        /// The four credit policy setting keys in one array, in the order: customer mobile,
        /// approval, reason, maximum amount.
        /// </summary>
        private static readonly string[] CreditPolicyKeys =
        {
            CreditPolicyRequireCustomerMobileKey,
            CreditPolicyRequireApprovalKey,
            CreditPolicyRequireReasonKey,
            CreditPolicyMaxAmountKey
        };

        /// <summary>
        /// Holds one tenant's setup, subscription and activity figures. A property left unset keeps
        /// its initializer. An unset tenant reads as GST registered, GENERAL_RETAIL, PendingSetup,
        /// on the TRIAL plan with one outlet, five users and two devices per outlet.
        /// </summary>
        private sealed class ClientTenantHealthSnapshot
        {
            public bool OwnerIsActive { get; init; }
            public DateTime? OwnerLinkedAt { get; init; }
            public DateTime? OwnerLastLoginAt { get; init; }
            public int OutletCount { get; init; }
            public int ActiveOutletCount { get; init; }
            public DateTime? FirstOutletCreatedAt { get; init; }
            public int StaffUserCount { get; init; }
            public int ActiveStaffUserCount { get; init; }
            public DateTime? FirstStaffUserCreatedAt { get; init; }
            public int MenuCount { get; init; }
            public int ActiveMenuCount { get; init; }
            public DateTime? FirstMenuCreatedAt { get; init; }
            public int ActiveCategoryCount { get; init; }
            public int ActiveProductCount { get; init; }
            public int PricedProductCount { get; init; }
            public int HsnMappedProductCount { get; init; }
            public int UomConfiguredProductCount { get; init; }
            public int CostedProductCount { get; init; }
            public int ReorderConfiguredProductCount { get; init; }
            public int CommissionProductCount { get; init; }
            public int StockedProductCount { get; init; }
            public int ActiveSupplierCount { get; init; }
            public int CompletedGrnCount { get; init; }
            public int ActiveCustomerCount { get; init; }
            public int OperatingExpenseCount { get; init; }
            public int VariantProductCount { get; init; }
            public int SerialTrackedProductCount { get; init; }
            public int AvailableSerialCount { get; init; }
            public int BatchTrackedProductCount { get; init; }
            public int ActiveBatchCount { get; init; }
            public int PrintRouteCount { get; init; }
            public int OnlinePrintBridgeCount { get; init; }
            public int RegisteredHubCount { get; init; }
            public int HubCoveredOutletCount { get; init; }
            public int OperationalHubCount { get; init; }
            public int OnlineHubCount { get; init; }
            /// <summary>
            /// These two counters are long, unlike the other int counts.
            /// </summary>
            public long PendingHubUploadCount { get; init; }
            public long FailedHubOperationCount { get; init; }
            public DateTime? LastHubSeenAt { get; init; }
            public string HubLastError { get; init; } = string.Empty;
            /// <summary>
            /// Defaults to true, so a snapshot built without this value treats the tenant as GST
            /// registered.
            /// </summary>
            public bool IsGstRegistered { get; init; } = true;
            public string Gstin { get; init; } = string.Empty;
            public string LegalName { get; init; } = string.Empty;
            public bool RequireHsnForGstBilling { get; init; }
            public string BusinessProfileCode { get; init; } = "GENERAL_RETAIL";
            public string ProvisioningStatus { get; init; } = "PendingSetup";
            public string SubscriptionStatus { get; init; } = "Trial";
            public string SubscriptionPlanCode { get; init; } = "TRIAL";
            public string SubscriptionPlanName { get; init; } = "Free trial";
            public string SubscriptionBillingCycle { get; init; } = "Trial";
            public int SubscriptionMaxOutlets { get; init; } = 1;
            public int SubscriptionMaxUsers { get; init; } = 5;
            public int SubscriptionMaxDevicesPerOutlet { get; init; } = 2;
            /// <summary>
            /// Starts as an empty list, not null, so it can be enumerated when no feature codes are
            /// set.
            /// </summary>
            public List<string> EnabledFeatureCodes { get; init; } = [];
            public DateTime? SubscriptionEndsAt { get; init; }
            public DateTime? SubscriptionGraceEndsAt { get; init; }
            public DateTime? TrialEndsAt { get; init; }
            /// <summary>
            /// Latest-activity values are nullable or empty strings, so an empty string or null
            /// marks that no such record was set.
            /// </summary>
            public decimal? LatestInvoiceTotal { get; init; }
            public string LatestInvoiceNumber { get; init; } = string.Empty;
            public string LatestInvoiceOutletName { get; init; } = string.Empty;
            public DateTime? LatestInvoiceAt { get; init; }
            public string LatestGrnNumber { get; init; } = string.Empty;
            public string LatestGrnOutletName { get; init; } = string.Empty;
            public string LatestGrnStatus { get; init; } = string.Empty;
            public DateTime? LatestGrnAt { get; init; }
            public string LatestShiftNumber { get; init; } = string.Empty;
            public string LatestShiftOutletName { get; init; } = string.Empty;
            public string LatestShiftStatus { get; init; } = string.Empty;
            public DateTime? LatestShiftAt { get; init; }
            public string LatestApprovalActionName { get; init; } = string.Empty;
            public string LatestApprovalOutletName { get; init; } = string.Empty;
            public bool? LatestApprovalIsApproved { get; init; }
            public DateTime? LatestApprovalAt { get; init; }
        }

        /// <summary>
        /// Holds one outlet's menu health. The CSV fields are empty strings by default. The fields
        /// with Live in their name sit beside fields without it, which lets live values be read
        /// next to all values.
        /// </summary>
        private sealed class OutletMenuHealthSnapshot
        {
            public int LiveMenuCount { get; init; }
            public int LiveConflictCount { get; init; }
            public string ServiceModesCsv { get; init; } = string.Empty;
            public string LiveServiceModesCsv { get; init; } = string.Empty;
            public string MenuPreviewCsv { get; init; } = string.Empty;
            public string LiveMenuPreviewCsv { get; init; } = string.Empty;
            public string LiveConflictModesCsv { get; init; } = string.Empty;
        }
    }
}
