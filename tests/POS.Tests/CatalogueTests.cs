/*
 * Tests the category, customer and product services, product bulk import included, as different
 * callers against a shop fixture from NewShop built on a ShopSql instance. _shop.As makes one
 * service call for the given caller and returns its result. AddOutlet, AddCategory and AddProduct
 * seed rows, and Read evaluates a query against the database. Tests switch on features by adding
 * codes to _sql.EnabledFeatures before the calls that need them, and check refusals by exception
 * type and message through Fails. xUnit makes a new instance for each test, so each test gets its
 * own fixture.
 */
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Exceptions;
using static POS.Tests.ShopData;

namespace POS.Tests;

/// <summary>
/// Categories, customers, products and the product bulk import.
/// </summary>
public sealed class CatalogueTests : IDisposable
{
    /// <summary>
    /// Adding a code to EnabledFeatures here turns that feature on for later service calls, as the
    /// variants test shows.
    /// </summary>
    private readonly ShopSql _sql = new();
    private readonly PosFixture _shop;

    public CatalogueTests() => _shop = NewShop(_sql);

    public void Dispose() => _shop.Dispose();

    private Task<CategoryDto> SaveCategory(AuthUserDto user, CategoryUpsertDto request)
        => _shop.As<ICategoryService, CategoryDto>(user, service => service.SaveAsync(request));

    private Task<ProductDto> SaveProduct(AuthUserDto user, ProductUpsertDto request)
        => _shop.As<IProductService, ProductDto>(user, service => service.SaveAsync(request));

    [Fact]
    public async Task Categories_saved_in_an_outlet_are_listed_by_name_with_their_sub_categories()
    {
        var outlet = _shop.AddOutlet(1);
        var owner = Owner(1, outlet.Id);
        // " Snacks " is expected back trimmed in the listing.
        var snacks = await SaveCategory(owner, new() { Name = " Snacks ", OutletId = outlet.Id, IsActive = true });
        var drinks = await SaveCategory(owner, new() { Name = "Beverages", OutletId = outlet.Id, IsActive = true });
        await SaveCategory(owner, new() { Name = "Chips", OutletId = outlet.Id, ParentCategoryId = snacks.Id, IsActive = true });

        var listed = await _shop.As<ICategoryService, List<CategoryDto>>(owner, service => service.GetAllAsync(outletId: outlet.Id));
        // The expected order lists top-level categories by name before the sub-category Chips.
        // Chips shows up in Snacks' sub-category count and carries Snacks as its parent name.
        Assert.Equal(["Beverages", "Snacks", "Chips"], listed.Select(category => category.Name));
        Assert.Equal(1, listed[1].SubCategoryCount);
        Assert.Equal("Snacks", listed[2].ParentCategoryName);
        // The tenant id comes from the owner, since the request carries none.
        Assert.All(listed, category => Assert.Equal(1, category.ClientTenantId));

        await _shop.As<ICategoryService>(owner, service => service.DeleteAsync(drinks.Id));
        // Listing without an outlet filter no longer returns the deleted Beverages.
        listed = await _shop.As<ICategoryService, List<CategoryDto>>(owner, service => service.GetAllAsync());
        Assert.DoesNotContain(listed, category => category.Name == "Beverages");

        await Fails<BusinessRuleException>(() => SaveCategory(owner, new() { Name = "Loose" }), "Select an outlet for this category.");
    }

    [Fact]
    public async Task Categories_stay_inside_their_tenant_and_outlet()
    {
        var outlet = _shop.AddOutlet(1);
        var second = _shop.AddOutlet(1, "ANNEX");
        var owner = Owner(1, outlet.Id, second.Id);
        var snacks = await SaveCategory(owner, new() { Name = "Snacks", OutletId = outlet.Id, IsActive = true });
        var other = Owner(2, _shop.AddOutlet(2).Id);

        // Tenant 2 sees none of tenant 1's categories, by list or by id, and cannot save into
        // tenant 1's outlet.
        Assert.Empty(await _shop.As<ICategoryService, List<CategoryDto>>(other, service => service.GetAllAsync()));
        Assert.Null(await _shop.As<ICategoryService, CategoryDto?>(other, service => service.GetByIdAsync(snacks.Id)));
        await Fails<BusinessRuleException>(() => SaveCategory(other, new() { Name = "Stolen", OutletId = outlet.Id }),
            "Outlet was not found for this client.");
        // A parent must be in the same outlet as its child, and saving an existing category with
        // its own id as parent is refused.
        await Fails<BusinessRuleException>(() => SaveCategory(owner, new() { Name = "Chips", OutletId = second.Id, ParentCategoryId = snacks.Id }),
            "Parent category does not belong to this outlet.");
        await Fails<BusinessRuleException>(() => SaveCategory(owner, new() { Id = snacks.Id, Name = "Snacks", OutletId = outlet.Id, ParentCategoryId = snacks.Id }),
            "Category cannot be its own parent.");
    }

    [Fact]
    public async Task Customers_are_saved_normalised_and_listed_by_name()
    {
        var owner = Owner(1);
        Task<CustomerDto> Save(CustomerUpsertDto request) => _shop.As<ICustomerService, CustomerDto>(owner, service => service.SaveAsync(request));
        var zara = await Save(new() { Name = "  Zara ", IsActive = true });
        // The birth date carries a time of day that the saved customer drops; the GSTIN is trimmed
        // and uppercased.
        var arun = await Save(new() { Name = "Arun", Gstin = " 29abcde1234f1z5 ", DateOfBirth = new DateTime(1990, 5, 4, 18, 30, 0), IsActive = true });
        // Saving with arun.Id updates that customer rather than adding one, so the list holds two
        // and the phone is trimmed.
        await Save(new() { Id = arun.Id, Name = "Arun", PhoneNumber = " 98450 ", Gstin = arun.Gstin, DateOfBirth = arun.DateOfBirth, IsActive = true });

        var listed = await _shop.As<ICustomerService, List<CustomerDto>>(owner, service => service.GetAllAsync());
        Assert.Equal(["Arun", "Zara"], listed.Select(customer => customer.Name));
        Assert.Equal("29ABCDE1234F1Z5", listed[0].Gstin);
        Assert.Equal("98450", listed[0].PhoneNumber);
        Assert.Equal(new DateTime(1990, 5, 4), listed[0].DateOfBirth);
        Assert.Equal(1, listed[1].ClientTenantId);

        await _shop.As<ICustomerService>(owner, service => service.DeleteAsync(zara.Id));
        Assert.Single(await _shop.As<ICustomerService, List<CustomerDto>>(owner, service => service.GetAllAsync()));

        // "29ABCDE1234F1Z" has 14 characters, one short.
        await Fails<BusinessRuleException>(() => Save(new() { Name = "Short", Gstin = "29ABCDE1234F1Z" }), "Customer GSTIN must be 15 characters.");
    }

    [Fact]
    public async Task Customers_belong_to_the_saving_tenant_and_need_one()
    {
        var arun = await _shop.As<ICustomerService, CustomerDto>(Owner(1), service => service.SaveAsync(new() { Name = "Arun" }));
        var other = Owner(2);

        Assert.Empty(await _shop.As<ICustomerService, List<CustomerDto>>(other, service => service.GetAllAsync()));
        // Another tenant cannot update by id; to it the customer looks missing.
        await Fails<BusinessRuleException>(() => _shop.As<ICustomerService, CustomerDto>(other, service => service.SaveAsync(new() { Id = arun.Id, Name = "Taken" })),
            "Customer not found.");
        // A caller with no tenant cannot save customers at all.
        var unlinked = Staff(1, 5, "CASHIER");
        unlinked.ClientTenantId = null;
        await Fails<BusinessRuleException>(() => _shop.As<ICustomerService, CustomerDto>(unlinked, service => service.SaveAsync(new() { Name = "Walk in" })),
            "This login is not fully linked to a client yet. Ask Super Admin to finish client onboarding or sign in again.");
    }

    [Fact]
    public async Task Products_with_and_without_variants_are_saved_found_and_deleted()
    {
        _sql.EnabledFeatures.Add("PRODUCT_VARIANTS");
        var outlet = _shop.AddOutlet(1);
        var juices = _shop.AddCategory(outlet, "Juices");
        var owner = Owner(1, outlet.Id);
        // TrackStock false is expected to zero the stock of 9, and a commission of 150 percent is
        // capped at 100.
        var orange = await SaveProduct(owner, new()
        {
            Name = "Orange Juice", Barcode = "OJ1", CategoryId = juices.Id, SellingPrice = 80, TrackStock = false,
            StockQuantity = 9, SalesCommissionPercent = 150, IsActive = true
        });
        // Small brings its own barcode; Large has none and gets the next generated one.
        var smoothie = await SaveProduct(owner, new()
        {
            Name = "Smoothie", CategoryId = juices.Id, SellingPrice = 90, IsActive = true,
            Variants =
            [
                new() { Name = "Small", Barcode = "SM-S", SellingPrice = 90, TrackStock = true, StockQuantity = 4, IsActive = true },
                new() { Name = " Large ", SellingPrice = 120, IsActive = true }
            ]
        });
        Assert.Equal((0, 100m), (orange.StockQuantity, orange.SalesCommissionPercent));
        // A product with variants keeps an empty barcode of its own.
        Assert.Equal(string.Empty, smoothie.Barcode);

        var all = await _shop.As<IProductService, List<ProductDto>>(owner, service => service.GetAllAsync());
        Assert.Equal(["Orange Juice", "Smoothie"], all.Select(product => product.Name));
        // Searching by a variant's barcode finds its product.
        var found = await _shop.As<IProductService, List<ProductDto>>(owner, service => service.GetAllAsync("SM-S"));
        Assert.Equal(smoothie.Id, Assert.Single(found).Id);
        var byId = await _shop.As<IProductService, ProductDto?>(owner, service => service.GetByIdAsync(smoothie.Id));
        var large = Assert.Single(byId!.Variants, variant => variant.Name == "Large");
        // The first generated barcode, with no numeric barcode yet in the tenant, is nine digits:
        // "000000001".
        Assert.Equal("000000001", large.Barcode);
        // Small, the first variant listed, is expected to be the default.
        Assert.True(Assert.Single(byId.Variants, variant => variant.Name == "Small").IsDefault);
        var byBarcode = await _shop.As<IProductService, ProductDto?>(owner, service => service.GetByBarcodeAsync("000000001"));
        Assert.Equal(smoothie.Id, byBarcode!.Id);
        // Variant names come back trimmed and sorted by name.
        var names = await _shop.As<IProductService, List<ProductVariantNameDto>>(owner, service => service.GetVariantNamesAsync());
        Assert.Equal(["Large", "Small"], names.Select(name => name.Name));

        await _shop.As<IProductService, ProductUomDto?>(owner, service => service.SaveUomAsync(new() { Name = " Kilogram ", Code = "kg", IsActive = true }));
        var units = await _shop.As<IProductService, List<ProductUomDto>>(owner, service => service.GetUomsAsync());
        Assert.Equal(("Kilogram", "kg"), (Assert.Single(units).Name, units[0].Code));

        await _shop.As<IProductService>(owner, service => service.DeleteAsync(orange.Id));
        Assert.Null(await _shop.As<IProductService, ProductDto?>(owner, service => service.GetByIdAsync(orange.Id)));

        // Once Drinks has a child, Cold, it is no longer a final category and cannot take a
        // product.
        var parent = _shop.AddCategory(outlet, "Drinks");
        _shop.AddCategory(outlet, "Cold", parent.Id);
        await Fails<BusinessRuleException>(() => SaveProduct(owner, new() { Name = "Soda", Barcode = "S1", CategoryId = parent.Id }),
            "Select a sub-category or final category. Parent categories cannot be assigned directly to products.");
    }

    [Fact]
    public async Task Product_barcodes_are_unique_and_generated_after_the_last_one()
    {
        _sql.EnabledFeatures.Add("PRODUCT_VARIANTS");
        var outlet = _shop.AddOutlet(1);
        var juices = _shop.AddCategory(outlet, "Juices");
        var owner = Owner(1, outlet.Id);
        // Seeds a product holding barcode 000000041, the highest number in the tenant.
        _shop.AddProduct(juices, "000000041", 10, 0);

        var lemon = await SaveProduct(owner, new() { Name = "Lemon", CategoryId = juices.Id, IsActive = true });
        // Generation continues after the highest existing number: 41 gives 42.
        Assert.Equal("000000042", lemon.Barcode);
        await Fails<BusinessRuleException>(() => SaveProduct(owner, new() { Name = "Lime", Barcode = "000000042", CategoryId = juices.Id }),
            "Barcode 000000042 already exists.");
        // A next number that another product holds as its universal barcode is skipped; the
        // token ends the call should the search for a free number never finish.
        await SaveProduct(owner, new() { Name = "Peach", Barcode = "PEACH", UniversalBarcode = "000000043", CategoryId = juices.Id });
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var guava = await _shop.As<IProductService, ProductDto>(owner, service => service.SaveAsync(new() { Name = "Guava", CategoryId = juices.Id }, limit.Token));
        Assert.Equal("000000044", guava.Barcode);
        // "mint" clashes with the product's "MINT", so barcodes within one product are compared
        // without regard to case.
        await Fails<BusinessRuleException>(() => SaveProduct(owner, new()
        {
            Name = "Mint", Barcode = "MINT", CategoryId = juices.Id,
            Variants = [new() { Name = "Cup", Barcode = "mint", SellingPrice = 5 }]
        }), "Barcode mint is used more than once in this product.");

        // Another tenant's products and barcodes are out of sight.
        var other = Owner(2);
        Assert.Null(await _shop.As<IProductService, ProductDto?>(other, service => service.GetByIdAsync(lemon.Id)));
        Assert.Null(await _shop.As<IProductService, ProductDto?>(other, service => service.GetByBarcodeAsync("000000042")));
        // Tenant 1's category is unknown to tenant 2, so tenant 2 cannot place a product in it.
        await Fails<BusinessRuleException>(() => SaveProduct(other, new() { Name = "Lemon", CategoryId = juices.Id }), "Category not found.");
    }

    [Fact]
    public async Task Variants_need_the_tenant_feature_and_a_role_that_may_configure_them()
    {
        var outlet = _shop.AddOutlet(1);
        var juices = _shop.AddCategory(outlet, "Juices");
        var request = new ProductUpsertDto
        {
            Name = "Smoothie", CategoryId = juices.Id, Variants = [new() { Name = "Small", SellingPrice = 90, IsActive = true }]
        };

        // Without the feature even the owner is refused. Once it is on, a staff caller is still
        // refused for their role, and only the owner succeeds.
        await Fails<UnauthorizedAccessException>(() => SaveProduct(Owner(1, outlet.Id), request),
            "Product variants are not enabled for this business.");
        _sql.EnabledFeatures.Add("PRODUCT_VARIANTS");
        await Fails<UnauthorizedAccessException>(() => SaveProduct(Staff(1, 7, "CASHIER", outlet.Id), request),
            "Your role cannot configure retail variants or traceability.");
        Assert.Single((await SaveProduct(Owner(1, outlet.Id), request)).Variants);
    }

    [Fact]
    public async Task Bulk_import_creates_each_good_row_and_reports_each_bad_one()
    {
        _sql.EnabledFeatures.Add("PRODUCT_VARIANTS");
        var outlet = _shop.AddOutlet(1);
        var beverages = _shop.AddCategory(outlet, "Beverages");
        _shop.AddCategory(outlet, "Hot", beverages.Id);
        _shop.AddCategory(outlet, "Cold", beverages.Id);
        _shop.AddCategory(outlet, "Bakery");
        // Row 2's path is matched regardless of case and of spaces around the path and its
        // segments. Row 4 names a parent category, which import does not accept. Row 7's universal
        // barcode is the one generated for row 2.
        var request = new ProductBulkImportRequestDto
        {
            OutletId = outlet.Id,
            Rows =
            [
                new() { RowNumber = 2, Name = "Tea", CategoryPath = " beverages > hot ", SellingPrice = 20, TrackStock = true, StockQuantity = 50, IsActive = true },
                new() { RowNumber = 3, Name = "Cola", CategoryPath = "Cold", Variants = "Small:30:50, Large:40:80", IsActive = true },
                new() { RowNumber = 4, Name = "Bun", CategoryPath = "Beverages", SellingPrice = 15 },
                new() { RowNumber = 5, Name = " ", CategoryPath = "Bakery" },
                new() { RowNumber = 6, Name = "Muffin", CategoryPath = "Bakery", Variants = "Small:abc" },
                new() { RowNumber = 7, Name = "Scone", CategoryPath = "Bakery", UniversalBarcode = "000000001" },
                new() { RowNumber = 8, Name = "Rusk", CategoryPath = "Bakery", SellingPrice = 10 }
            ]
        };

        // Each row is saved on its own, so a bad row does not stop later ones: rows 2, 3 and 8
        // create products, and the other four fail with messages.
        var result = await _shop.As<IProductService, ProductBulkImportResultDto>(Owner(1, outlet.Id), service => service.BulkImportAsync(request));

        Assert.Equal((7, 3, 4), (result.TotalRows, result.CreatedCount, result.FailedCount));
        Assert.Equal(
            ["Created", "Created", "Category 'Beverages' was not found for the selected outlet.", "Product name is required.",
                "Variant 'Small:abc' has an invalid selling price.", "Barcode 000000001 already exists.", "Created"],
            result.Rows.Select(row => row.Message));
        // The failed row leaves nothing behind for the next row's save.
        Assert.False(_shop.Read(db => db.Products.Any(product => product.Name == "Scone")));
        var tea = result.Rows[0].Product!;
        // Tea is the first product created, so it gets barcode 000000001; its stock of 50 is kept
        // because TrackStock is true.
        Assert.Equal(("Hot", "000000001", 50), (tea.CategoryName, tea.Barcode, tea.StockQuantity));
        var cola = result.Rows[1].Product!;
        // Variant text reads name:purchase:selling, so "Small:30:50" sets purchase 30 and selling
        // 50. The product's selling price is that of its default variant, Small, which is 50.
        Assert.Equal(50m, cola.SellingPrice);
        // Cola's variants take the next two numbers, 002 for Small and 003 for Large, and Small,
        // listed first, is the default.
        Assert.Equal([("Large", 40m, "000000003", false), ("Small", 30m, "000000002", true)],
            cola.Variants.OrderBy(variant => variant.Name).Select(variant => (variant.Name, variant.PurchasePrice, variant.Barcode, variant.IsDefault)));
    }
}
