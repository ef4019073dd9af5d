/*
 * Manages a tenant's product catalogue. It reads products, variant names and units of measure
 * through the repository, and it validates and saves products, their variants and units,
 * committing each write through the unit of work. SaveAsync is the one write path for products:
 * BulkImportAsync turns each spreadsheet row into a ProductUpsertDto and sends it through
 * SaveAsync, so imported rows pass the same permission, feature, category and barcode checks.
 * Tenant scope comes from the current user unless that user is a super admin, who may name a
 * tenant in the request. Blank barcodes are generated as nine-digit numbers following the tenant's
 * last generated barcode, and every barcode is checked against the product's other barcodes and
 * against the repository.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Services;

public class ProductService : IProductService
{
    private readonly IProductRepository _repository;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Supplies the super-admin flag, role code, permissions and tenant that drive both
    /// authorization and tenant scoping below.
    /// </summary>
    private readonly ICurrentUserContext _currentUser;
    /// <summary>
    /// Answers whether a named module is switched on for a tenant. It gates serial, batch and
    /// variant configuration in SaveAsync.
    /// </summary>
    private readonly ITenantFeatureRepository _tenantFeatureRepository;

    public ProductService(
        IProductRepository repository,
        IUnitOfWork unitOfWork,
        ICurrentUserContext currentUser,
        ITenantFeatureRepository tenantFeatureRepository)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
        _tenantFeatureRepository = tenantFeatureRepository;
    }

    public async Task<List<ProductDto>> GetAllAsync(
        string? search = null,
        int? categoryId = null,
        int? clientTenantId = null,
        int? outletId = null,
        CancellationToken cancellationToken = default)
    {
        // Filters are passed straight to the repository, and each returned entity is mapped to a
        // DTO.
        var products = await _repository.GetAllAsync(search, categoryId, clientTenantId, outletId, cancellationToken);
        return products.Select(x => x.ToDto()).ToList();
    }

    public async Task<ProductDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var product = await _repository.GetByIdAsync(id, cancellationToken);
        // Returns null rather than throwing when no product has this id.
        return product?.ToDto();
    }

    public async Task<ProductDto?> GetByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
    {
        var product = await _repository.GetByBarcodeAsync(barcode, cancellationToken);
        return product?.ToDto();
    }

    public async Task<List<ProductVariantNameDto>> GetVariantNamesAsync(CancellationToken cancellationToken = default)
    {
        var names = await _repository.GetVariantNamesAsync(cancellationToken);
        return names
            .Select(name => new ProductVariantNameDto
            {
                Id = name.Id,
                Name = name.Name,
                IsActive = name.IsActive
            })
            .ToList();
    }

    public async Task<List<ProductUomDto>> GetUomsAsync(CancellationToken cancellationToken = default)
    {
        var uoms = await _repository.GetUomsAsync(cancellationToken);
        return uoms.Select(ToUomDto).ToList();
    }

    public async Task<ProductUomDto> SaveUomAsync(ProductUomUpsertDto request, CancellationToken cancellationToken = default)
    {
        // Both fields are checked before any lookup, so a blank name or code fails without
        // touching the repository.
        if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Code))
        {
            throw new POS.Shared.Exceptions.BusinessRuleException("UOM name and code are required.");
        }

        var tenantId = ResolveTenantId(request.ClientTenantId);
        // An Id above zero must load an existing UOM or fail. Otherwise a new UOM is created under
        // the resolved tenant, so an existing UOM keeps its original tenant.
        var uom = request.Id > 0
            ? await _repository.GetUomAsync(request.Id, cancellationToken)
                ?? throw new POS.Shared.Exceptions.BusinessRuleException("UOM not found.")
            : new ProductUom
            {
                ClientTenantId = tenantId,
                CreatedAt = DateTime.UtcNow
            };
        uom.Name = request.Name.Trim();
        uom.Code = request.Code.Trim();
        uom.IsActive = request.IsActive;
        uom.UpdatedAt = DateTime.UtcNow;
        // Only new UOMs (Id still 0) are added to the repository. A loaded UOM is saved by
        // SaveChangesAsync alone.
        if (uom.Id == 0)
        {
            await _repository.AddUomAsync(uom, cancellationToken);
        }
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return ToUomDto(uom);
    }

    public async Task<ProductDto> SaveAsync(ProductUpsertDto request, CancellationToken cancellationToken = default)
    {
        // Counts every submitted variant, including blank-named ones that are dropped later, so
        // even a blank variant row triggers the permission and feature checks.
        var variantChangeRequested = request.Variants.Count > 0
            || request.TrackingMode is "Serial" or "Batch";
        // Passes for a super admin, for the OWNER role compared case-insensitively, or for the
        // retail.variants.manage permission. Any other user fails here, before any data is read.
        if (variantChangeRequested && !_currentUser.IsSuperAdmin &&
            !string.Equals(_currentUser.RoleCode, "OWNER", StringComparison.OrdinalIgnoreCase) &&
            !_currentUser.HasPermission("retail.variants.manage"))
        {
            throw new UnauthorizedAccessException(
                "Your role cannot configure retail variants or traceability.");
        }

        // The feature check uses the request's tenant only for super admins. Everyone else is
        // checked against their own tenant, whatever the request says.
        var tenantIdForFeature = _currentUser.IsSuperAdmin
            ? request.ClientTenantId
            : _currentUser.ClientTenantId;
        if (request.TrackingMode is "Serial" or "Batch")
        {
            // Serial tracking requires the SERIAL_IMEI module and batch tracking requires
            // BATCH_EXPIRY. For example, a Batch request for a tenant without BATCH_EXPIRY fails
            // with "The batch inventory module is not enabled for this business."
            var trackingFeatureCode = request.TrackingMode == "Serial"
                ? "SERIAL_IMEI"
                : "BATCH_EXPIRY";
            if (!await _tenantFeatureRepository.IsEnabledAsync(
                    tenantIdForFeature,
                    trackingFeatureCode,
                    cancellationToken))
            {
                throw new UnauthorizedAccessException(
                    "The " + request.TrackingMode.ToLowerInvariant() +
                    " inventory module is not enabled for this business.");
            }
        }
        if (request.Variants.Count > 0 &&
            !await _tenantFeatureRepository.IsEnabledAsync(
                tenantIdForFeature,
                "PRODUCT_VARIANTS",
                cancellationToken))
        {
            throw new UnauthorizedAccessException("Product variants are not enabled for this business.");
        }

        // A non-super-admin always gets their own tenant here. A super admin gets the request's
        // tenant, which may be null.
        var tenantId = ResolveTenantId(request.ClientTenantId);

        Product product;
        if (request.Id == 0)
        {
            product = new Product
            {
                ClientTenantId = tenantId,
                CreatedAt = DateTime.UtcNow
            };
        }
        else
        {
            product = await _repository.GetByIdAsync(request.Id, cancellationToken)
                ?? throw new POS.Shared.Exceptions.BusinessRuleException("Product not found.");
        }

        // The category is found in the full list returned by the repository. That list is also
        // needed for the parent check below.
        var categories = await _repository.GetCategoriesAsync(cancellationToken);
        var category = categories.FirstOrDefault(category => category.Id == request.CategoryId)
            ?? throw new POS.Shared.Exceptions.BusinessRuleException("Category not found.");

        // When no tenant was resolved, the product adopts the category's tenant, so the match
        // check that follows cannot fail in that case.
        tenantId ??= category.ClientTenantId;
        // Example: a user of tenant 5 choosing a category owned by tenant 7 is rejected here.
        if (category.ClientTenantId != tenantId)
            throw new POS.Shared.Exceptions.BusinessRuleException("Product client and category client do not match.");

        // Any category that is the parent of another is refused, so products are only attached to
        // leaf categories.
        if (categories.Any(category => category.ParentCategoryId == request.CategoryId))
        {
            throw new POS.Shared.Exceptions.BusinessRuleException(
                "Select a sub-category or final category. Parent categories cannot be assigned directly to products.");
        }

        // Variants with blank names are discarded. Only named variants are applied and saved.
        var requestedVariants = request.Variants
            .Where(variant => !string.IsNullOrWhiteSpace(variant.Name))
            .ToList();

        product.Name = request.Name.Trim();
        product.ClientTenantId = tenantId;
        // A product that has named variants may keep an empty barcode. Otherwise a blank barcode
        // is generated, and any barcode must not already exist in the repository.
        product.Barcode = await ResolveProductBarcodeAsync(
            request.Barcode,
            request.Id,
            tenantId,
            requestedVariants.Count > 0,
            cancellationToken);
        // The universal barcode is left empty when blank and is never generated. Seeding the set
        // with the product barcode rejects a universal barcode equal to it.
        product.UniversalBarcode = await ResolveOptionalBarcodeAsync(
            request.UniversalBarcode,
            request.Id,
            tenantId,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { product.Barcode },
            cancellationToken);
        product.BrandName = request.BrandName.Trim();
        product.CompanyName = request.CompanyName.Trim();
        product.ProductCode = request.ProductCode.Trim();
        product.FoodType = NormalizeFoodType(request.FoodType);
        product.KitchenDepartment = (request.KitchenDepartment ?? string.Empty).Trim();
        product.Uom = string.IsNullOrWhiteSpace(request.Uom) ? "Pc" : request.Uom.Trim();
        product.HsnCode = request.HsnCode.Trim();
        product.GstType = string.IsNullOrWhiteSpace(request.GstType) ? "CGST + SGST" : request.GstType.Trim();
        product.CategoryId = request.CategoryId;
        product.PurchasePrice = request.PurchasePrice;
        product.SellingPrice = request.SellingPrice;
        product.WholesalePrice = request.WholesalePrice;
        product.SpecialPrice = request.SpecialPrice;
        product.TaxRate = request.TaxRate;
        product.CessRate = request.CessRate;
        // Example: 150 is stored as 100, and -5 as 0.
        product.SalesCommissionPercent = Math.Clamp(request.SalesCommissionPercent, 0m, 100m);
        product.TrackStock = request.TrackStock;
        // When stock is not tracked, quantities, reorder values and expiry alert days are all
        // forced to zero rather than keeping request values.
        product.StockQuantity = request.TrackStock ? request.StockQuantity : 0;
        product.ReorderLevel = request.TrackStock ? request.ReorderLevel : 0;
        product.ReorderQuantity = request.TrackStock ? request.ReorderQuantity : 0;
        product.ExpiryAlertDays = request.TrackStock ? request.ExpiryAlertDays : 0;
        // Serial or Batch survives only if the product or at least one submitted variant tracks
        // stock. Every other value becomes "None".
        product.TrackingMode = (request.TrackStock ||
            request.Variants.Any(variant => variant.TrackStock))
            && request.TrackingMode is "Serial" or "Batch"
            ? request.TrackingMode
            : "None";
        // Warranty is held between 0 and 240 months. For example, 300 becomes 240.
        product.WarrantyMonths = Math.Clamp(request.WarrantyMonths, 0, 240);
        product.IsQuickItem = request.IsQuickItem;
        product.IsActive = request.IsActive;
        product.UpdatedAt = DateTime.UtcNow;

        // Runs before the add or update, so a barcode clash among variants throws before anything
        // is persisted.
        await ApplyVariantsAsync(product, requestedVariants, cancellationToken);

        // A new product is added only after every check has passed. An existing product needs Update.
        if (request.Id != 0)
        {
            _repository.Update(product);
        }
        else
        {
            await _repository.AddAsync(product, cancellationToken);
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The returned DTO is built after saving, so a new product carries its stored Id.
        return product.ToDto();
    }

    /// <summary>
    /// Creates many products from already-parsed spreadsheet rows. A failed row does
    /// not stop the batch, and each success is committed independently.
    /// </summary>
    public async Task<ProductBulkImportResultDto> BulkImportAsync(
        ProductBulkImportRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var result = new ProductBulkImportResultDto { TotalRows = request.Rows.Count };
        // An empty request returns totals of zero without loading categories.
        if (request.Rows.Count == 0) return result;

        var categories = await _repository.GetCategoriesAsync(cancellationToken);
        var tenantId = ResolveTenantId(request.ClientTenantId);
        // When neither the user nor the request fixes a tenant, the first category belonging to
        // the given outlet supplies it. If that outlet has no categories, the tenant stays at the
        // default value.
        if (tenantId is null && request.OutletId is > 0)
        {
            tenantId = categories
                .Where(category => category.OutletId == request.OutletId!.Value)
                .Select(category => category.ClientTenantId)
                .FirstOrDefault();
        }
        // Built once per batch, so every row is resolved against the same active categories of
        // this tenant and outlet.
        var categoryLookup = BuildCategoryLookup(categories, tenantId, request.OutletId);

        foreach (var row in request.Rows)
        {
            var rowResult = new ProductBulkImportRowResultDto
            {
                RowNumber = row.RowNumber,
                Name = row.Name?.Trim() ?? string.Empty
            };
            try
            {
                // Row validation and SaveAsync share the catch blocks below. A bad category path
                // or variant text therefore fails only its own row.
                var productRequest = BuildBulkProductRequest(row, tenantId, categoryLookup);
                var product = await SaveAsync(productRequest, cancellationToken);
                rowResult.Success = true;
                rowResult.Message = "Created";
                rowResult.Product = product;
                result.CreatedCount++;
            }
            catch (POS.Shared.Exceptions.BusinessRuleException exception)
            {
                rowResult.Message = exception.Message;
                result.FailedCount++;
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                rowResult.Message = exception.Message;
                result.FailedCount++;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The innermost exception's message is shown, because wrapper exceptions often
                // carry only a generic message.
                rowResult.Message = exception.GetBaseException().Message;
                result.FailedCount++;
            }
            result.Rows.Add(rowResult);
        }
        return result;
    }

    private static ProductUpsertDto BuildBulkProductRequest(
        ProductBulkImportRowDto row,
        int? tenantId,
        IReadOnlyDictionary<string, Category> categoryLookup)
    {
        var name = row.Name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
            throw new POS.Shared.Exceptions.BusinessRuleException("Product name is required.");

        var categoryPath = row.CategoryPath?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(categoryPath))
            throw new POS.Shared.Exceptions.BusinessRuleException("Category path is required.");
        // The path is normalized with the same rules as the lookup keys, so " beverages > juice "
        // finds the key "BEVERAGES>JUICE".
        if (!categoryLookup.TryGetValue(NormalizeCategoryPath(categoryPath), out var category))
        {
            throw new POS.Shared.Exceptions.BusinessRuleException(
                $"Category '{categoryPath}' was not found for the selected outlet.");
        }

        // Structured variant rows take precedence. The Name:Price text column is read only when no
        // variant rows were supplied.
        var variants = row.VariantRows.Count > 0
            ? BuildBulkVariantRows(row.VariantRows)
            : ParseBulkVariants(row.Variants);
        var sellingPrice = row.SellingPrice;
        if (variants.Count > 0)
        {
            // With variants, the product price becomes the lowest positive variant price. For
            // example, variants at 120 and 95 give 95. The 0.01 default applies only if no variant
            // price is positive.
            sellingPrice = variants
                .Where(variant => variant.SellingPrice > 0)
                .Select(variant => variant.SellingPrice)
                .DefaultIfEmpty(0.01m)
                .Min();
        }
        // The tenant falls back to the category's own tenant when none was resolved for the batch.
        return new ProductUpsertDto
        {
            ClientTenantId = tenantId ?? category.ClientTenantId,
            Name = name,
            CategoryId = category.Id,
            BrandName = row.BrandName?.Trim() ?? string.Empty,
            CompanyName = row.CompanyName?.Trim() ?? string.Empty,
            ProductCode = row.ProductCode?.Trim() ?? string.Empty,
            FoodType = row.FoodType,
            KitchenDepartment = row.KitchenDepartment?.Trim() ?? string.Empty,
            Uom = string.IsNullOrWhiteSpace(row.Uom) ? "Pc" : row.Uom.Trim(),
            HsnCode = row.HsnCode?.Trim() ?? string.Empty,
            GstType = string.IsNullOrWhiteSpace(row.GstType) ? "CGST + SGST" : row.GstType.Trim(),
            PurchasePrice = row.PurchasePrice,
            SellingPrice = sellingPrice,
            WholesalePrice = row.WholesalePrice,
            SpecialPrice = row.SpecialPrice,
            TaxRate = row.TaxRate,
            CessRate = row.CessRate,
            SalesCommissionPercent = row.SalesCommissionPercent,
            TrackStock = variants.Count == 0 && row.TrackStock,
            StockQuantity = variants.Count == 0 && row.TrackStock ? row.StockQuantity : 0,
            ReorderLevel = variants.Count == 0 && row.TrackStock ? row.ReorderLevel : 0,
            ReorderQuantity = variants.Count == 0 && row.TrackStock ? row.ReorderQuantity : 0,
            ExpiryAlertDays = variants.Count == 0 && row.TrackStock ? row.ExpiryAlertDays : 0,
            IsQuickItem = row.IsQuickItem,
            IsActive = row.IsActive,
            UniversalBarcode = row.UniversalBarcode?.Trim() ?? string.Empty,
            Variants = variants
        };
    }

    private static Dictionary<string, Category> BuildCategoryLookup(
        IEnumerable<Category> categories,
        int? tenantId,
        int? outletId)
    {
        // Only active categories are kept, narrowed to the tenant and outlet when these are given.
        // A null filter matches every category.
        var categoryList = categories
            .Where(category => category.IsActive
                && (!tenantId.HasValue || category.ClientTenantId == tenantId)
                && (!outletId.HasValue || category.OutletId == outletId))
            .ToList();
        var namesById = categoryList.ToDictionary(category => category.Id, category => category.Name);
        var lookup = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        // Only leaf categories (those with no children in the filtered list) become keys. Each one
        // is registered both by its bare name and as "Parent>Name", one level deep.
        foreach (var category in categoryList.Where(category =>
                     !categoryList.Any(child => child.ParentCategoryId == category.Id)))
        {
            // Example: leaf "Juice" under "Beverages" adds the keys "JUICE" and "BEVERAGES>JUICE".
            // If two leaves share a name, the bare key keeps the first one, and only the path form
            // tells them apart.
            AddCategoryLookupValue(lookup, category.Name, category);
            if (category.ParentCategoryId is int parentId && namesById.TryGetValue(parentId, out var parent))
                AddCategoryLookupValue(lookup, parent + ">" + category.Name, category);
        }
        return lookup;
    }

    private static void AddCategoryLookupValue(
        IDictionary<string, Category> lookup,
        string key,
        Category category)
    {
        var normalized = NormalizeCategoryPath(key);
        // The first category stored for a key wins, and later duplicates are ignored rather than
        // overwriting it.
        if (!lookup.ContainsKey(normalized)) lookup[normalized] = category;
    }

    /// <summary>
    /// Splits on '&gt;', drops empty segments, trims each part and uppercases the result. For
    /// example, " Drinks &gt;&gt; Cold " becomes "DRINKS&gt;COLD".
    /// </summary>
    private static string NormalizeCategoryPath(string value) =>
        string.Join(">", value.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.Trim())).ToUpperInvariant();

    /// <summary>
    /// Parses variant text separated by commas, semicolons or line breaks. Blank variant text means a normal product.
    /// </summary>
    private static List<ProductVariantUpsertDto> ParseBulkVariants(string? variantsText)
    {
        if (string.IsNullOrWhiteSpace(variantsText)) return [];
        var variants = new List<ProductVariantUpsertDto>();
        // Commas separate entries, so a price written with a decimal comma would be split into
        // separate entries.
        var entries = variantsText.Split([',', '\n', '\r', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var entry in entries)
        {
            // "Small:40" gives purchase 0 and selling 40. "Large:30:55" gives purchase 30 and
            // selling 55. Parts after the third are ignored.
            var parts = entry.Split(':', StringSplitOptions.TrimEntries);
            if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]))
                throw new POS.Shared.Exceptions.BusinessRuleException(
                    $"Variant '{entry}' must use Name:Price or Name:Purchase:Price.");
            var purchasePrice = 0m;
            var sellingPriceText = parts[1];
            if (parts.Length >= 3)
            {
                if (!decimal.TryParse(parts[1], out var parsedPurchase))
                    throw new POS.Shared.Exceptions.BusinessRuleException(
                        $"Variant '{entry}' has an invalid purchase price.");
                purchasePrice = parsedPurchase;
                sellingPriceText = parts[2];
            }
            // The selling price must parse and be above zero. The purchase price only has to
            // parse, so it may be zero or negative.
            if (!decimal.TryParse(sellingPriceText, out var sellingPrice) || sellingPrice <= 0)
                throw new POS.Shared.Exceptions.BusinessRuleException(
                    $"Variant '{entry}' has an invalid selling price.");
            variants.Add(new ProductVariantUpsertDto
            {
                Name = parts[0].Trim(),
                PurchasePrice = purchasePrice,
                SellingPrice = sellingPrice,
                IsDefault = variants.Count == 0,
                IsActive = true
            });
        }
        return variants;
    }

    private static List<ProductVariantUpsertDto> BuildBulkVariantRows(
        List<ProductBulkImportVariantRowDto> rows)
    {
        var variants = new List<ProductVariantUpsertDto>();
        // Rows with blank names are skipped silently instead of failing.
        foreach (var row in rows.Where(row => !string.IsNullOrWhiteSpace(row.Name)))
        {
            if (row.SellingPrice <= 0)
            {
                throw new POS.Shared.Exceptions.BusinessRuleException(
                    $"Variant '{row.Name}' has an invalid selling price.");
            }
            variants.Add(new ProductVariantUpsertDto
            {
                Name = row.Name.Trim(),
                UniversalBarcode = row.UniversalBarcode?.Trim() ?? string.Empty,
                PurchasePrice = row.PurchasePrice,
                SellingPrice = row.SellingPrice,
                TrackStock = row.TrackStock,
                StockQuantity = row.TrackStock ? row.StockQuantity : 0,
                ReorderLevel = row.TrackStock ? row.ReorderLevel : 0,
                IsDefault = row.IsDefault,
                IsActive = row.IsActive
            });
        }
        // When no row is marked default, the first variant becomes the default. Several rows
        // marked default are kept as given.
        if (variants.Count > 0 && variants.All(variant => !variant.IsDefault))
            variants[0].IsDefault = true;
        return variants;
    }

    private async Task ApplyVariantsAsync(Product product, List<ProductVariantUpsertDto> variants, CancellationToken cancellationToken)
    {
        // Only ids above zero refer to stored variants. Id 0 means a new variant.
        var requestedIds = variants
            .Where(variant => variant.Id > 0)
            .Select(variant => variant.Id)
            .ToHashSet();

        // Stored variants missing from the request are removed from the product. The list is
        // copied with ToList first so the collection is not changed while it is being enumerated.
        foreach (var variant in product.Variants.Where(variant => variant.Id > 0 && !requestedIds.Contains(variant.Id)).ToList())
        {
            product.Variants.Remove(variant);
        }

        // This repeats the default rule for requests that do not come through
        // BuildBulkVariantRows.
        if (variants.Count > 0 && variants.All(variant => !variant.IsDefault))
            variants[0].IsDefault = true;

        // Shared by all variants of this product, so two variants, or a variant and the product,
        // cannot end up with the same barcode. The empty product barcode of a variant product is
        // removed so it is not treated as a used value.
        var usedBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            product.Barcode,
            product.UniversalBarcode
        };
        usedBarcodes.Remove(string.Empty);

        foreach (var variantDto in variants)
        {
            // Requiring Id above zero stops a new DTO with Id 0 from matching a variant added
            // earlier in this same loop.
            var variant = product.Variants.FirstOrDefault(item => item.Id == variantDto.Id && item.Id > 0);
            if (variant is null)
            {
                variant = new ProductVariant();
                product.Variants.Add(variant);
            }

            variant.Name = variantDto.Name.Trim();
            variant.ClientTenantId = product.ClientTenantId;
            // Unlike the product's own barcode, a variant barcode is always resolved, so a blank
            // one is generated.
            variant.Barcode = await ResolveBarcodeAsync(variantDto.Barcode, product.Id, product.ClientTenantId, usedBarcodes, cancellationToken);
            variant.UniversalBarcode = await ResolveOptionalBarcodeAsync(
                variantDto.UniversalBarcode,
                product.Id,
                product.ClientTenantId,
                usedBarcodes,
                cancellationToken);
            variant.PurchasePrice = variantDto.PurchasePrice;
            variant.SellingPrice = variantDto.SellingPrice;
            variant.TrackStock = variantDto.TrackStock;
            variant.StockQuantity = variantDto.TrackStock ? variantDto.StockQuantity : 0;
            variant.ReorderLevel = variantDto.TrackStock ? variantDto.ReorderLevel : 0;
            variant.IsDefault = variantDto.IsDefault;
            variant.IsActive = variantDto.IsActive;
            // Records the variant's name through the repository if it is not already there.
            await _repository.AddVariantNameIfMissingAsync(variant.Name, cancellationToken);
        }
    }

    private async Task<string> ResolveProductBarcodeAsync(
        string? barcode,
        int productId,
        int? clientTenantId,
        bool hasVariants,
        CancellationToken cancellationToken)
    {
        // Only a product with variants and no barcode is allowed an empty barcode. Each check
        // starts from a fresh set, because the product barcode is the first one claimed.
        if (hasVariants && string.IsNullOrWhiteSpace(barcode)) return string.Empty;
        return await ResolveBarcodeAsync(
            barcode,
            productId,
            clientTenantId,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            cancellationToken);
    }

    private Task<string> ResolveOptionalBarcodeAsync(
        string? barcode,
        int productId,
        int? clientTenantId,
        HashSet<string> usedBarcodes,
        CancellationToken cancellationToken)
    {
        // A blank optional barcode stays empty instead of being generated, so it needs no
        // uniqueness check.
        return string.IsNullOrWhiteSpace(barcode)
            ? Task.FromResult(string.Empty)
            : ResolveBarcodeAsync(barcode, productId, clientTenantId, usedBarcodes, cancellationToken);
    }

    private async Task<string> ResolveBarcodeAsync(
        string? barcode,
        int productId,
        int? clientTenantId,
        HashSet<string> usedBarcodes,
        CancellationToken cancellationToken)
    {
        var resolvedBarcode = barcode?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(resolvedBarcode))
        {
            // A copy of the used set, so generated candidates that are rejected are remembered
            // only for this search and are not marked as used by the product.
            var skippedBarcodes = new HashSet<string>(usedBarcodes, StringComparer.OrdinalIgnoreCase);
            do
            {
                resolvedBarcode = await GenerateNextBarcodeAsync(clientTenantId, cancellationToken, skippedBarcodes);
            }
            // Loops until a candidate is new to this search and not found in the repository. For
            // example, last "000000041" gives "000000042". If that exists, it is skipped and
            // "000000043" is tried next.
            while (!skippedBarcodes.Add(resolvedBarcode)
                || await _repository.BarcodeExistsAsync(resolvedBarcode, clientTenantId, productId, cancellationToken));
        }

        // A supplied barcode already claimed by this product, or by another of its variants, is
        // rejected before the repository is queried.
        if (!string.IsNullOrWhiteSpace(resolvedBarcode) && !usedBarcodes.Add(resolvedBarcode))
            throw new POS.Shared.Exceptions.BusinessRuleException($"Barcode {resolvedBarcode} is used more than once in this product.");
        // The repository check receives the product's id. For a product not yet saved that id is
        // 0.
        if (await _repository.BarcodeExistsAsync(resolvedBarcode, clientTenantId, productId, cancellationToken))
            throw new POS.Shared.Exceptions.BusinessRuleException($"Barcode {resolvedBarcode} already exists.");

        return resolvedBarcode;
    }

    private async Task<string> GenerateNextBarcodeAsync(
        int? clientTenantId,
        CancellationToken cancellationToken,
        HashSet<string> usedBarcodes)
    {
        var lastBarcode = await _repository.GetLastGeneratedBarcodeAsync(clientTenantId, cancellationToken);
        // A missing or non-numeric last barcode starts numbering at 1.
        var nextNumber = int.TryParse(lastBarcode, out var parsedNumber) ? parsedNumber + 1 : 1;
        // Padded to nine digits. For example, 42 becomes "000000042".
        var candidate = nextNumber.ToString("D9");

        // Steps past numbers already held by this product or rejected during this search.
        while (usedBarcodes.Contains(candidate))
        {
            nextNumber++;
            candidate = nextNumber.ToString("D9");
        }

        return candidate;
    }

    private static ProductUomDto ToUomDto(ProductUom uom)
    {
        return new ProductUomDto
        {
            Id = uom.Id,
            Name = uom.Name,
            Code = uom.Code,
            IsActive = uom.IsActive
        };
    }

    private int? ResolveTenantId(int? requestTenantId)
    {
        // A non-super-admin is always scoped to their own tenant, and any tenant in the request is
        // ignored.
        if (!_currentUser.IsSuperAdmin)
        {
            return _currentUser.ClientTenantId;
        }

        return requestTenantId;
    }

    private static string NormalizeFoodType(string? foodType)
    {
        // Matching is exact after trimming. "Egg Vegetarian" is stored as "Eggetarian", while
        // null, differently cased or unknown values become "Not specified".
        return foodType?.Trim() switch
        {
            "Veg" => "Veg",
            "Non Veg" => "Non Veg",
            "Eggetarian" => "Eggetarian",
            "Egg Vegetarian" => "Eggetarian",
            "Not specified" => "Not specified",
            _ => "Not specified"
        };
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        // A missing product raises the same business error as SaveAsync. Removal is committed at
        // once.
        var product = await _repository.GetByIdAsync(id, cancellationToken)
            ?? throw new POS.Shared.Exceptions.BusinessRuleException("Product not found.");

        _repository.Remove(product);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
