/*
 * Converts domain entities into the DTOs the application returns, with one extension method per
 * entity shape, each building a new DTO from the entity and its navigation properties. Single
 * references such as Outlet, Category, ParentCategory, Customer and Product are read with
 * null-conditional access and fall back to null, an empty string or a placeholder name. The child
 * collections (Products, SubCategories, Invoices, Variants, Items, Payments) are enumerated
 * directly, so they must be non-null before mapping. Counts, totals and loyalty figures come from
 * whatever those collections hold at call time, so callers must fill them first or the derived
 * numbers come out low.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Services;

/// <summary>
/// Internal, so these mappings can be used only inside this assembly; each method only reads the
/// entity and builds a new object from it.
/// </summary>
internal static class MappingExtensions
{
    /// <summary>
    /// Counts only active children: a category with three products, one of them inactive, reports
    /// ProductCount 2. The outlet and parent names are null when those references are not set.
    /// </summary>
    public static CategoryDto ToDto(this Category category) =>
        new()
        {
            Id = category.Id,
            ClientTenantId = category.ClientTenantId,
            OutletId = category.OutletId,
            OutletName = category.Outlet?.Name,
            ParentCategoryId = category.ParentCategoryId,
            ParentCategoryName = category.ParentCategory?.Name,
            Name = category.Name,
            Description = category.Description,
            IsActive = category.IsActive,
            ProductCount = category.Products.Count(product => product.IsActive),
            SubCategoryCount = category.SubCategories.Count(subCategory => subCategory.IsActive)
        };

    /// <summary>
    /// InvoiceCount covers every invoice the customer has, including unpaid ones and returns, while
    /// TotalSpend, LoyaltyPoints and LastPurchaseAt use only paid invoices that are not returns.
    /// </summary>
    public static CustomerDto ToDto(this Customer customer)
    {
        // Materialised once because the filtered list is read twice, once for the sum and once for
        // the latest date. Partly paid invoices, unpaid invoices and sales returns are all left
        // out.
        var completedSalesInvoices = customer.Invoices
            .Where(invoice => invoice.PaymentStatus == POS.Shared.Enums.PaymentStatus.Paid && !invoice.IsSalesReturn)
            .ToList();
        // The sum is 0 when no invoice qualifies, which gives zero loyalty points. One point is
        // earned per full 100 of spend, so 1,250.75 becomes floor(12.5075) = 12; a quotient beyond
        // the int range makes the cast throw OverflowException.
        var totalSpend = completedSalesInvoices.Sum(invoice => invoice.GrandTotal);

        // The DateTime? cast makes LastPurchaseAt null, rather than DateTime.MinValue, for a
        // customer with no qualifying invoice.
        return new CustomerDto
        {
            Id = customer.Id,
            ClientTenantId = customer.ClientTenantId,
            Name = customer.Name,
            PhoneNumber = customer.PhoneNumber,
            Email = customer.Email,
            Address = customer.Address,
            Gstin = customer.Gstin,
            LegalName = customer.LegalName,
            PlaceOfSupply = customer.PlaceOfSupply,
            DateOfBirth = customer.DateOfBirth,
            AnniversaryDate = customer.AnniversaryDate,
            IsActive = customer.IsActive,
            InvoiceCount = customer.Invoices.Count,
            TotalSpend = totalSpend,
            LoyaltyPoints = (int)Math.Floor(totalSpend / 100m),
            LastPurchaseAt = completedSalesInvoices.OrderByDescending(invoice => invoice.InvoiceDate).Select(invoice => (DateTime?)invoice.InvoiceDate).FirstOrDefault()
        };
    }

    /// <summary>
    /// The outlet comes from the product's category, so both outlet fields are null when the
    /// category is not set, and CategoryName falls back to an empty string. Only active variants
    /// are mapped. The default variant comes first, because ordering a bool descending puts true
    /// before false, and the rest are sorted by name, so every mapped variant has IsActive true.
    /// </summary>
    public static ProductDto ToDto(this Product product) =>
        new()
        {
            Id = product.Id,
            ClientTenantId = product.ClientTenantId,
            OutletId = product.Category?.OutletId,
            OutletName = product.Category?.Outlet?.Name,
            Name = product.Name,
            Barcode = product.Barcode,
            UniversalBarcode = product.UniversalBarcode,
            BrandName = product.BrandName,
            CompanyName = product.CompanyName,
            ProductCode = product.ProductCode,
            FoodType = product.FoodType,
            KitchenDepartment = product.KitchenDepartment,
            Uom = product.Uom,
            HsnCode = product.HsnCode,
            GstType = product.GstType,
            CategoryId = product.CategoryId,
            CategoryName = product.Category?.Name ?? string.Empty,
            PurchasePrice = product.PurchasePrice,
            SellingPrice = product.SellingPrice,
            WholesalePrice = product.WholesalePrice,
            SpecialPrice = product.SpecialPrice,
            TaxRate = product.TaxRate,
            CessRate = product.CessRate,
            SalesCommissionPercent = product.SalesCommissionPercent,
            TrackStock = product.TrackStock,
            StockQuantity = product.StockQuantity,
            ReorderLevel = product.ReorderLevel,
            ReorderQuantity = product.ReorderQuantity,
            ExpiryAlertDays = product.ExpiryAlertDays,
            TrackingMode = product.TrackingMode,
            WarrantyMonths = product.WarrantyMonths,
            IsQuickItem = product.IsQuickItem,
            IsActive = product.IsActive,
            CreatedAt = product.CreatedAt,
            UpdatedAt = product.UpdatedAt,
            Variants = product.Variants
                .Where(variant => variant.IsActive)
                .OrderByDescending(variant => variant.IsDefault)
                .ThenBy(variant => variant.Name)
                .Select(variant => new ProductVariantDto
                {
                    Id = variant.Id,
                    ProductId = variant.ProductId,
                    Name = variant.Name,
                    Barcode = variant.Barcode,
                    UniversalBarcode = variant.UniversalBarcode,
                    PurchasePrice = variant.PurchasePrice,
                    SellingPrice = variant.SellingPrice,
                    TrackStock = variant.TrackStock,
                    StockQuantity = variant.StockQuantity,
                    ReorderLevel = variant.ReorderLevel,
                    IsDefault = variant.IsDefault,
                    IsActive = variant.IsActive
                })
                .ToList()
        };

    /// <summary>
    /// Builds a summary row for invoice lists, where a missing customer is shown as "Walk-in
    /// Customer". PaidAmount sums the recorded payments and does not depend on PaymentStatus.
    /// ItemCount totals quantities rather than lines, so lines of 3 and 2 units give 5.
    /// </summary>
    public static InvoiceListDto ToListDto(this Invoice invoice) =>
        new()
        {
            Id = invoice.Id,
            InvoiceNumber = invoice.InvoiceNumber,
            OutletId = invoice.OutletId,
            OutletName = invoice.Outlet?.Name ?? string.Empty,
            CustomerName = invoice.Customer?.Name ?? "Walk-in Customer",
            ServiceMode = invoice.ServiceMode,
            AssignedTo = invoice.AssignedTo,
            AssignedRole = invoice.AssignedRole,
            AssignedStaffUserId = invoice.AssignedStaffUserId,
            AssignedStaffName = invoice.AssignedStaffName,
            InvoiceDate = invoice.InvoiceDate,
            SubTotal = invoice.SubTotal,
            Discount = invoice.Discount,
            CouponCode = invoice.CouponCode,
            CouponName = invoice.CouponName,
            CustomerGstin = invoice.CustomerGstin,
            CustomerLegalName = invoice.CustomerLegalName,
            PlaceOfSupply = invoice.PlaceOfSupply,
            GstDocumentType = invoice.GstDocumentType,
            GstSupplyType = invoice.GstSupplyType,
            Tax = invoice.Tax,
            GrandTotal = invoice.GrandTotal,
            PaidAmount = invoice.Payments.Sum(payment => payment.Amount),
            PaymentStatus = invoice.PaymentStatus,
            IsSalesReturn = invoice.IsSalesReturn,
            OriginalInvoiceId = invoice.OriginalInvoiceId,
            OriginalInvoiceNumber = invoice.OriginalInvoiceNumber,
            RefundMethod = invoice.RefundMethod,
            RefundAmount = invoice.RefundAmount,
            RefundReferenceNumber = invoice.RefundReferenceNumber,
            RefundStatus = invoice.RefundStatus,
            ItemCount = invoice.Items.Sum(item => item.Quantity)
        };

    /// <summary>
    /// Holds the same header fields as ToListDto plus the invoice's lines and payments, each kept
    /// in collection order, so header fields added to one mapping must be added to the other. Each
    /// line's HsnCode uses its own value unless it is blank or whitespace, then falls back to the
    /// product's code, then to an empty string.
    /// </summary>
    public static InvoiceDetailDto ToDetailDto(this Invoice invoice) =>
        new()
        {
            Id = invoice.Id,
            InvoiceNumber = invoice.InvoiceNumber,
            OutletId = invoice.OutletId,
            OutletName = invoice.Outlet?.Name ?? string.Empty,
            CustomerName = invoice.Customer?.Name ?? "Walk-in Customer",
            ServiceMode = invoice.ServiceMode,
            AssignedTo = invoice.AssignedTo,
            AssignedRole = invoice.AssignedRole,
            AssignedStaffUserId = invoice.AssignedStaffUserId,
            AssignedStaffName = invoice.AssignedStaffName,
            InvoiceDate = invoice.InvoiceDate,
            GrandTotal = invoice.GrandTotal,
            PaidAmount = invoice.Payments.Sum(payment => payment.Amount),
            PaymentStatus = invoice.PaymentStatus,
            IsSalesReturn = invoice.IsSalesReturn,
            OriginalInvoiceId = invoice.OriginalInvoiceId,
            OriginalInvoiceNumber = invoice.OriginalInvoiceNumber,
            RefundMethod = invoice.RefundMethod,
            RefundAmount = invoice.RefundAmount,
            RefundReferenceNumber = invoice.RefundReferenceNumber,
            RefundStatus = invoice.RefundStatus,
            ItemCount = invoice.Items.Sum(item => item.Quantity),
            SubTotal = invoice.SubTotal,
            Discount = invoice.Discount,
            CouponCode = invoice.CouponCode,
            CouponName = invoice.CouponName,
            CustomerGstin = invoice.CustomerGstin,
            CustomerLegalName = invoice.CustomerLegalName,
            PlaceOfSupply = invoice.PlaceOfSupply,
            GstDocumentType = invoice.GstDocumentType,
            GstSupplyType = invoice.GstSupplyType,
            Tax = invoice.Tax,
            Items = invoice.Items.Select(item => new InvoiceItemDto
            {
                ProductId = item.ProductId,
                ProductName = item.Product?.Name ?? string.Empty,
                ProductVariantId = item.ProductVariantId,
                VariantName = item.ProductVariant?.Name,
                HsnCode = string.IsNullOrWhiteSpace(item.HsnCode) ? item.Product?.HsnCode ?? string.Empty : item.HsnCode,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Discount = item.Discount,
                GstType = item.GstType,
                TaxRate = item.TaxRate,
                TaxAmount = item.TaxAmount,
                LineTotal = item.LineTotal,
                SalesCommissionPercent = item.SalesCommissionPercent,
                CommissionEligibleAmount = item.CommissionEligibleAmount,
                SalesCommissionAmount = item.SalesCommissionAmount
            }).ToList(),
            Payments = invoice.Payments.Select(payment => new PaymentDto
            {
                Id = payment.Id,
                PaymentDate = payment.PaymentDate,
                Amount = payment.Amount,
                Method = payment.Method,
                ReferenceNumber = payment.ReferenceNumber
            }).ToList()
        };
}
