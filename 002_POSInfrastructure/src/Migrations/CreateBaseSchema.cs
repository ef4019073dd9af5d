/*
 * Runs inside one EF Core migration as a chain of raw SQL batches against SQL Server, with no
 * model-building calls, so the table shapes come only from the T-SQL text. Up sends the batches in
 * source order, and each batch can rely on tables created by earlier batches. Down removes the
 * whole set in one batch. Its migration ID sorts before those of AddGoodsReceiptNotes and
 * AddPrintTemplateTuning, so EF applies it before both. The OBJECT_ID guard only checks whether a
 * table exists, so a table already present is left untouched, even if its columns differ from the
 * ones written here.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Creates the tables the later migrations alter and fill but none of them creates. Columns
    /// that a later migration adds itself are left out, so its ADD still succeeds.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260429120000_CreateBaseSchema")]
    public class CreateBaseSchema : Migration
    {
        /// <summary>
        /// Each table is created only if missing, parents before the tables that reference them.
        /// Line tables cascade with their parent; masters are referenced without cascade, so a
        /// master still in use cannot be deleted.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // UpdatedAt is not on the entity, so its default fills it when EF adds a row.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.AppSettings', N'U') IS NULL
    CREATE TABLE dbo.AppSettings
    (
        [Key] nvarchar(80) NOT NULL CONSTRAINT PK_AppSettings PRIMARY KEY,
        [Value] nvarchar(max) NOT NULL,
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_AppSettings_UpdatedAt DEFAULT SYSUTCDATETIME()
    );");

            // The first outlet procedures insert without DefaultCashFloat, hence its default.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.Outlets', N'U') IS NULL
    CREATE TABLE dbo.Outlets
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Outlets PRIMARY KEY,
        Code nvarchar(30) NOT NULL,
        Name nvarchar(140) NOT NULL,
        City nvarchar(80) NOT NULL,
        State nvarchar(80) NOT NULL,
        DefaultCashFloat decimal(18,2) NOT NULL CONSTRAINT DF_Outlets_DefaultCashFloat DEFAULT 0,
        IsActive bit NOT NULL,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_Outlets_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Outlets_UpdatedAt DEFAULT SYSUTCDATETIME()
    );");

            // Customers has no foreign key of its own, but Invoices and ParkedBills later
            // reference it, so it has to exist before their batches run. Name is the only text
            // column that is NOT NULL; the other text columns accept NULL. CreatedAt has no
            // default, unlike Outlets, so each insert must supply it. All text columns are
            // nvarchar(max), and SQL Server cannot use such columns as index keys. Adding an index
            // on one of them later would first require narrowing the column. ClientTenantId is
            // nullable, which matches the NULL the session context carries when there is no
            // tenant.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.Customers', N'U') IS NULL
    CREATE TABLE dbo.Customers
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Customers PRIMARY KEY,
        Address nvarchar(max) NULL,
        ClientTenantId int NULL,
        CreatedAt datetime2 NOT NULL,
        Email nvarchar(max) NULL,
        Gstin nvarchar(max) NULL,
        IsActive bit NOT NULL,
        LegalName nvarchar(max) NULL,
        Name nvarchar(max) NOT NULL,
        PhoneNumber nvarchar(max) NULL,
        PlaceOfSupply nvarchar(max) NULL
    );");

            // ParentCategoryId points back into the same table and is nullable, so a root category
            // stores NULL. The reference has no ON DELETE clause, so SQL Server refuses to delete
            // a category while any child category still names it. Products and MenuCategories
            // reference this table, which is why it is created ahead of both. UpdatedAt is
            // nullable here, while most other tables in this migration declare it NOT NULL.
            // CreatedAt has no default, so callers must set both CreatedAt and, where wanted,
            // UpdatedAt.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.Categories', N'U') IS NULL
    CREATE TABLE dbo.Categories
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Categories PRIMARY KEY,
        CreatedAt datetime2 NOT NULL,
        Description nvarchar(max) NULL,
        IsActive bit NOT NULL,
        Name nvarchar(max) NOT NULL,
        ParentCategoryId int NULL CONSTRAINT FK_Categories_Categories_ParentCategoryId REFERENCES dbo.Categories(Id),
        UpdatedAt datetime2 NULL
    );");

            // Barcode is bounded because later migrations put a unique index on it.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.Products', N'U') IS NULL
    CREATE TABLE dbo.Products
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Products PRIMARY KEY,
        Barcode nvarchar(64) NOT NULL,
        BrandName nvarchar(max) NOT NULL,
        CategoryId int NOT NULL CONSTRAINT FK_Products_Categories_CategoryId REFERENCES dbo.Categories(Id),
        CessRate decimal(18,2) NOT NULL,
        CompanyName nvarchar(max) NOT NULL,
        CreatedAt datetime2 NOT NULL,
        ExpiryAlertDays int NOT NULL,
        FoodType nvarchar(max) NOT NULL,
        GstType nvarchar(max) NOT NULL,
        HsnCode nvarchar(max) NOT NULL,
        IsActive bit NOT NULL,
        IsQuickItem bit NOT NULL,
        KitchenDepartment nvarchar(max) NOT NULL,
        Name nvarchar(max) NOT NULL,
        ProductCode nvarchar(max) NOT NULL,
        PurchasePrice decimal(18,2) NOT NULL,
        ReorderLevel int NOT NULL,
        ReorderQuantity int NOT NULL,
        SellingPrice decimal(18,2) NOT NULL,
        SpecialPrice decimal(18,2) NOT NULL,
        StockQuantity int NOT NULL,
        TaxRate decimal(18,2) NOT NULL,
        TrackStock bit NOT NULL,
        Uom nvarchar(max) NOT NULL,
        UpdatedAt datetime2 NOT NULL,
        WholesalePrice decimal(18,2) NOT NULL
    );");

            // Variants are the one product child that cascades: deleting a Products row deletes
            // its ProductVariants rows too. InvoiceItems, ParkedBillItems, TableOrderItems,
            // PurchaseOrderLines and InventoryAuditLogs reference both Products and
            // ProductVariants without cascade. So if either a product or any of its variants is
            // still named on such a line, the delete is refused. Variants have no ClientTenantId
            // column. A variant's tenant can therefore only be reached through its ProductId, and
            // nothing here stores it directly.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.ProductVariants', N'U') IS NULL
    CREATE TABLE dbo.ProductVariants
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ProductVariants PRIMARY KEY,
        Barcode nvarchar(64) NOT NULL,
        Name nvarchar(max) NOT NULL,
        SellingPrice decimal(18,2) NOT NULL,
        StockQuantity int NOT NULL,
        TrackStock bit NOT NULL,
        IsActive bit NOT NULL,
        IsDefault bit NOT NULL,
        PurchasePrice decimal(18,2) NOT NULL,
        ReorderLevel int NOT NULL,
        ProductId int NOT NULL CONSTRAINT FK_ProductVariants_Products_ProductId REFERENCES dbo.Products(Id) ON DELETE CASCADE
    );");

            // In T-SQL an IF without BEGIN/END governs only the single statement after it. Each
            // CREATE TABLE in this batch therefore has its own guard, and either table can be
            // created even when the other already exists. The Menus batch uses BEGIN/END instead,
            // because its unique index must be skipped together with its table. Neither lookup
            // table has foreign keys, so their order does not matter. Only ProductUoms carries a
            // ClientTenantId column. Neither table gives CreatedAt or UpdatedAt a default, so
            // inserts must supply both.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.ProductUoms', N'U') IS NULL
    CREATE TABLE dbo.ProductUoms
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ProductUoms PRIMARY KEY,
        ClientTenantId int NULL,
        Code nvarchar(max) NOT NULL,
        CreatedAt datetime2 NOT NULL,
        IsActive bit NOT NULL,
        Name nvarchar(max) NOT NULL,
        UpdatedAt datetime2 NOT NULL
    );
IF OBJECT_ID(N'dbo.ProductVariantNames', N'U') IS NULL
    CREATE TABLE dbo.ProductVariantNames
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ProductVariantNames PRIMARY KEY,
        IsActive bit NOT NULL,
        Name nvarchar(max) NOT NULL,
        CreatedAt datetime2 NOT NULL,
        UpdatedAt datetime2 NOT NULL
    );");

            // Status holds DiningTableStatus as an int; the procedures read 1 to 4 by number.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.DiningTables', N'U') IS NULL
    CREATE TABLE dbo.DiningTables
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_DiningTables PRIMARY KEY,
        Code nvarchar(20) NOT NULL,
        OutletId int NOT NULL CONSTRAINT FK_DiningTables_Outlets_OutletId REFERENCES dbo.Outlets(Id),
        Section nvarchar(60) NOT NULL,
        Status int NOT NULL,
        UpdatedAt datetime2 NOT NULL,
        IsActive bit NOT NULL,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_DiningTables_CreatedAt DEFAULT SYSUTCDATETIME()
    );");

            // AllowMenuNamePerServiceMode drops IX_Menus_OutletId_Name without a guard, so it must
            // exist. Deleting a menu takes its category and product assignments with it.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.Menus', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.Menus
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Menus PRIMARY KEY,
        ActiveFrom datetime2 NULL,
        ActiveTo datetime2 NULL,
        Name nvarchar(140) NOT NULL,
        ServiceMode nvarchar(30) NOT NULL,
        IsActive bit NOT NULL,
        OutletId int NOT NULL CONSTRAINT FK_Menus_Outlets_OutletId REFERENCES dbo.Outlets(Id),
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_Menus_CreatedAt DEFAULT SYSUTCDATETIME(),
        UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Menus_UpdatedAt DEFAULT SYSUTCDATETIME()
    );
    CREATE UNIQUE INDEX IX_Menus_OutletId_Name ON dbo.Menus(OutletId, Name);
END;
IF OBJECT_ID(N'dbo.MenuCategories', N'U') IS NULL
    CREATE TABLE dbo.MenuCategories
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_MenuCategories PRIMARY KEY,
        MenuId int NOT NULL CONSTRAINT FK_MenuCategories_Menus_MenuId REFERENCES dbo.Menus(Id) ON DELETE CASCADE,
        CategoryId int NOT NULL CONSTRAINT FK_MenuCategories_Categories_CategoryId REFERENCES dbo.Categories(Id),
        DisplayOrder int NOT NULL,
        IsActive bit NOT NULL
    );
IF OBJECT_ID(N'dbo.MenuProducts', N'U') IS NULL
    CREATE TABLE dbo.MenuProducts
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_MenuProducts PRIMARY KEY,
        PriceOverride decimal(18,2) NULL,
        ProductId int NOT NULL CONSTRAINT FK_MenuProducts_Products_ProductId REFERENCES dbo.Products(Id),
        DisplayOrder int NOT NULL,
        MenuId int NULL CONSTRAINT FK_MenuProducts_Menus_MenuId REFERENCES dbo.Menus(Id) ON DELETE CASCADE,
        IsAvailable bit NOT NULL
    );");

            // Reconciliation lines cascade with their shift session, so deleting a session removes
            // its lines. The lines also carry their own OutletId and ClientTenantId, but OutletId
            // there has no foreign key. Only the session's OutletId is checked against Outlets.
            // The session is created first in the same batch because the lines reference it.
            // Status is stored here as nvarchar(max) text, unlike DiningTables.Status, which is an
            // int. The cash and sales figures are plain decimal(18,2) columns with no defaults, so
            // every insert must supply each of them.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.ShiftSessions', N'U') IS NULL
    CREATE TABLE dbo.ShiftSessions
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ShiftSessions PRIMARY KEY,
        CardSales decimal(18,2) NOT NULL,
        CashSales decimal(18,2) NOT NULL,
        CashVariance decimal(18,2) NOT NULL,
        ClientTenantId int NULL,
        ClosedAt datetime2 NULL,
        CountedCash decimal(18,2) NOT NULL,
        CreditSales decimal(18,2) NOT NULL,
        ExpectedCash decimal(18,2) NOT NULL,
        InvoiceCount int NOT NULL,
        Notes nvarchar(max) NULL,
        OpenParkedBills int NOT NULL,
        OpenedAt datetime2 NOT NULL,
        OpeningCash decimal(18,2) NOT NULL,
        OutletId int NOT NULL CONSTRAINT FK_ShiftSessions_Outlets_OutletId REFERENCES dbo.Outlets(Id),
        ShiftNumber nvarchar(max) NOT NULL,
        Status nvarchar(max) NOT NULL,
        TotalSales decimal(18,2) NOT NULL,
        UpdatedAt datetime2 NOT NULL,
        UpiSales decimal(18,2) NOT NULL
    );
IF OBJECT_ID(N'dbo.ShiftReconciliationLines', N'U') IS NULL
    CREATE TABLE dbo.ShiftReconciliationLines
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ShiftReconciliationLines PRIMARY KEY,
        ClientTenantId int NULL,
        CreatedAt datetime2 NOT NULL,
        Difference decimal(18,2) NOT NULL,
        DisplayOrder int NOT NULL,
        ManualAmount decimal(18,2) NOT NULL,
        Note nvarchar(max) NOT NULL,
        OutletId int NOT NULL,
        PaymentLabel nvarchar(max) NOT NULL,
        PaymentMode nvarchar(max) NOT NULL,
        SystemAmount decimal(18,2) NOT NULL,
        ShiftSessionId int NOT NULL CONSTRAINT FK_ShiftReconciliationLines_ShiftSessions_ShiftSessionId REFERENCES dbo.ShiftSessions(Id) ON DELETE CASCADE
    );");

            // InvoiceNumber is bounded for the unique indexes later migrations build on it.
            // CreatedAt is not on the entity; the owner dashboard orders by it.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.Invoices', N'U') IS NULL
    CREATE TABLE dbo.Invoices
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Invoices PRIMARY KEY,
        CustomerId int NULL CONSTRAINT FK_Invoices_Customers_CustomerId REFERENCES dbo.Customers(Id),
        CustomerGstin nvarchar(max) NOT NULL,
        CustomerLegalName nvarchar(max) NOT NULL,
        Discount decimal(18,2) NOT NULL,
        GrandTotal decimal(18,2) NOT NULL,
        GstDocumentType nvarchar(max) NOT NULL,
        GstSupplyType nvarchar(max) NOT NULL,
        InvoiceDate datetime2 NOT NULL,
        InvoiceNumber nvarchar(40) NOT NULL,
        OutletId int NOT NULL CONSTRAINT FK_Invoices_Outlets_OutletId REFERENCES dbo.Outlets(Id),
        PaymentStatus int NOT NULL,
        PlaceOfSupply nvarchar(max) NOT NULL,
        ServiceMode nvarchar(max) NOT NULL,
        SubTotal decimal(18,2) NOT NULL,
        Tax decimal(18,2) NOT NULL,
        ClientTenantId int NULL,
        CreatedAt datetime2 NOT NULL CONSTRAINT DF_Invoices_CreatedAt DEFAULT SYSUTCDATETIME()
    );
IF OBJECT_ID(N'dbo.InvoiceItems', N'U') IS NULL
    CREATE TABLE dbo.InvoiceItems
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_InvoiceItems PRIMARY KEY,
        Discount decimal(18,2) NOT NULL,
        HsnCode nvarchar(max) NOT NULL,
        LineTotal decimal(18,2) NOT NULL,
        ProductId int NOT NULL CONSTRAINT FK_InvoiceItems_Products_ProductId REFERENCES dbo.Products(Id),
        ProductVariantId int NULL CONSTRAINT FK_InvoiceItems_ProductVariants_ProductVariantId REFERENCES dbo.ProductVariants(Id),
        Quantity int NOT NULL,
        UnitPrice decimal(18,2) NOT NULL,
        InvoiceId int NULL CONSTRAINT FK_InvoiceItems_Invoices_InvoiceId REFERENCES dbo.Invoices(Id) ON DELETE CASCADE
    );
IF OBJECT_ID(N'dbo.Payments', N'U') IS NULL
    CREATE TABLE dbo.Payments
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Payments PRIMARY KEY,
        Amount decimal(18,2) NOT NULL,
        Method int NOT NULL,
        PaymentDate datetime2 NOT NULL,
        ReferenceNumber nvarchar(max) NOT NULL,
        InvoiceId int NULL CONSTRAINT FK_Payments_Invoices_InvoiceId REFERENCES dbo.Invoices(Id) ON DELETE CASCADE
    );");

            // AssignedTo starts at nvarchar(60); AddBillAssignmentFields widens it. Token is
            // bounded for the index HardenInvoiceKotSeriesNumbers puts on it.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.ParkedBills', N'U') IS NULL
    CREATE TABLE dbo.ParkedBills
    (
        Id uniqueidentifier NOT NULL CONSTRAINT PK_ParkedBills PRIMARY KEY,
        AmountPaid decimal(18,2) NOT NULL,
        AssignedTo nvarchar(60) NOT NULL,
        ClientTenantId int NULL,
        CustomerId int NULL CONSTRAINT FK_ParkedBills_Customers_CustomerId REFERENCES dbo.Customers(Id),
        CustomerNameSnapshot nvarchar(max) NOT NULL,
        Discount decimal(18,2) NOT NULL,
        ExpiresAt datetime2 NOT NULL,
        HeldByName nvarchar(max) NOT NULL,
        HeldByStaffUserId int NULL,
        HeldByUserId int NULL,
        HoldReason nvarchar(max) NOT NULL,
        OutletId int NOT NULL,
        ParkedAt datetime2 NOT NULL,
        PaymentMethod nvarchar(max) NOT NULL,
        RecalledAt datetime2 NULL,
        RecalledByName nvarchar(max) NULL,
        RecalledByStaffUserId int NULL,
        RecalledByUserId int NULL,
        RemovedAt datetime2 NULL,
        RemovedByName nvarchar(max) NULL,
        RemovedByStaffUserId int NULL,
        RemovedByUserId int NULL,
        ServiceMode nvarchar(max) NOT NULL,
        StartedAt datetime2 NOT NULL,
        Status nvarchar(max) NOT NULL,
        Tax decimal(18,2) NOT NULL,
        Token nvarchar(40) NULL,
        UpdatedAt datetime2 NOT NULL
    );
IF OBJECT_ID(N'dbo.ParkedBillItems', N'U') IS NULL
    CREATE TABLE dbo.ParkedBillItems
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_ParkedBillItems PRIMARY KEY,
        Note nvarchar(max) NOT NULL,
        ProductId int NOT NULL CONSTRAINT FK_ParkedBillItems_Products_ProductId REFERENCES dbo.Products(Id),
        ProductVariantId int NULL CONSTRAINT FK_ParkedBillItems_ProductVariants_ProductVariantId REFERENCES dbo.ProductVariants(Id),
        Quantity int NOT NULL,
        UnitPrice decimal(18,2) NOT NULL,
        ParkedBillId uniqueidentifier NOT NULL CONSTRAINT FK_ParkedBillItems_ParkedBills_ParkedBillId REFERENCES dbo.ParkedBills(Id) ON DELETE CASCADE
    );
IF OBJECT_ID(N'dbo.TableOrders', N'U') IS NULL
    CREATE TABLE dbo.TableOrders
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_TableOrders PRIMARY KEY,
        AmountPaid decimal(18,2) NOT NULL,
        AssignedTo nvarchar(60) NOT NULL,
        ClosedAt datetime2 NULL,
        CustomerId int NULL,
        DiningTableId int NOT NULL CONSTRAINT FK_TableOrders_DiningTables_DiningTableId REFERENCES dbo.DiningTables(Id),
        Discount decimal(18,2) NOT NULL,
        ServiceMode nvarchar(max) NOT NULL,
        StartedAt datetime2 NOT NULL,
        Tax decimal(18,2) NOT NULL,
        Token nvarchar(40) NULL,
        UpdatedAt datetime2 NOT NULL
    );
IF OBJECT_ID(N'dbo.TableOrderItems', N'U') IS NULL
    CREATE TABLE dbo.TableOrderItems
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_TableOrderItems PRIMARY KEY,
        Note nvarchar(max) NOT NULL,
        ProductId int NOT NULL CONSTRAINT FK_TableOrderItems_Products_ProductId REFERENCES dbo.Products(Id),
        ProductVariantId int NULL CONSTRAINT FK_TableOrderItems_ProductVariants_ProductVariantId REFERENCES dbo.ProductVariants(Id),
        Quantity int NOT NULL,
        UnitPrice decimal(18,2) NOT NULL,
        TableOrderId int NOT NULL CONSTRAINT FK_TableOrderItems_TableOrders_TableOrderId REFERENCES dbo.TableOrders(Id) ON DELETE CASCADE
    );");

            // StockMovements.ProductVariantId is added by AddGoodsReceiptNotes.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.StockMovements', N'U') IS NULL
    CREATE TABLE dbo.StockMovements
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_StockMovements PRIMARY KEY,
        ClientTenantId int NULL,
        CreatedAt datetime2 NOT NULL,
        MovementType int NOT NULL,
        OutletId int NOT NULL CONSTRAINT FK_StockMovements_Outlets_OutletId REFERENCES dbo.Outlets(Id),
        ProductId int NOT NULL CONSTRAINT FK_StockMovements_Products_ProductId REFERENCES dbo.Products(Id),
        Quantity int NOT NULL,
        Reason nvarchar(max) NOT NULL,
        ReferenceId int NULL,
        ReferenceType int NOT NULL
    );
IF OBJECT_ID(N'dbo.InventoryAuditLogs', N'U') IS NULL
    CREATE TABLE dbo.InventoryAuditLogs
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_InventoryAuditLogs PRIMARY KEY,
        Action nvarchar(max) NOT NULL,
        ActorName nvarchar(max) NULL,
        AfterValue nvarchar(max) NOT NULL,
        BeforeValue nvarchar(max) NOT NULL,
        ClientTenantId int NULL,
        CreatedAt datetime2 NOT NULL,
        ProductId int NOT NULL CONSTRAINT FK_InventoryAuditLogs_Products_ProductId REFERENCES dbo.Products(Id),
        ProductVariantId int NULL CONSTRAINT FK_InventoryAuditLogs_ProductVariants_ProductVariantId REFERENCES dbo.ProductVariants(Id)
    );
IF OBJECT_ID(N'dbo.OperatingExpenses', N'U') IS NULL
    CREATE TABLE dbo.OperatingExpenses
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_OperatingExpenses PRIMARY KEY,
        Amount decimal(18,2) NOT NULL,
        Category nvarchar(max) NOT NULL,
        ClientTenantId int NULL,
        CreatedAt datetime2 NOT NULL,
        Description nvarchar(max) NOT NULL,
        ExpenseDate datetime2 NOT NULL,
        IsRecurring bit NOT NULL,
        Notes nvarchar(max) NOT NULL,
        OutletId int NULL CONSTRAINT FK_OperatingExpenses_Outlets_OutletId REFERENCES dbo.Outlets(Id),
        OutletIdsCsv nvarchar(max) NOT NULL,
        PaymentMethod nvarchar(max) NOT NULL,
        ReferenceNumber nvarchar(max) NOT NULL,
        TaxAmount decimal(18,2) NOT NULL,
        UpdatedAt datetime2 NOT NULL,
        VendorName nvarchar(max) NOT NULL,
        IsDeleted bit NOT NULL
    );");

            // Suppliers and GoodsReceiptNotes come with AddGoodsReceiptNotes, so SupplierId and
            // GoodsReceiptNoteId carry no foreign key here. PurchaseOrderNumber is bounded for the
            // unique index AddMultiTenantProductionFoundation builds on it.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.PurchaseOrders', N'U') IS NULL
    CREATE TABLE dbo.PurchaseOrders
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PurchaseOrders PRIMARY KEY,
        ClientTenantId int NULL,
        CreatedAt datetime2 NOT NULL,
        EstimatedTotal decimal(18,2) NOT NULL,
        Notes nvarchar(max) NULL,
        OrderDate datetime2 NOT NULL,
        OutletId int NOT NULL CONSTRAINT FK_PurchaseOrders_Outlets_OutletId REFERENCES dbo.Outlets(Id),
        PurchaseOrderNumber nvarchar(40) NOT NULL,
        Status nvarchar(max) NOT NULL,
        SubTotal decimal(18,2) NOT NULL,
        SupplierId int NOT NULL,
        UpdatedAt datetime2 NOT NULL
    );
IF OBJECT_ID(N'dbo.PurchaseOrderLines', N'U') IS NULL
    CREATE TABLE dbo.PurchaseOrderLines
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PurchaseOrderLines PRIMARY KEY,
        BarcodeSnapshot nvarchar(max) NOT NULL,
        CategoryNameSnapshot nvarchar(max) NOT NULL,
        CurrentStock int NOT NULL,
        LineTotal decimal(18,2) NOT NULL,
        ProductId int NOT NULL CONSTRAINT FK_PurchaseOrderLines_Products_ProductId REFERENCES dbo.Products(Id),
        ProductNameSnapshot nvarchar(max) NOT NULL,
        ProductVariantId int NULL CONSTRAINT FK_PurchaseOrderLines_ProductVariants_ProductVariantId REFERENCES dbo.ProductVariants(Id),
        ReorderLevel int NOT NULL,
        SuggestedQuantity int NOT NULL,
        UnitCost decimal(18,2) NOT NULL,
        VariantNameSnapshot nvarchar(max) NOT NULL,
        PurchaseOrderId int NULL CONSTRAINT FK_PurchaseOrderLines_PurchaseOrders_PurchaseOrderId REFERENCES dbo.PurchaseOrders(Id) ON DELETE CASCADE
    );
IF OBJECT_ID(N'dbo.PurchaseReturns', N'U') IS NULL
    CREATE TABLE dbo.PurchaseReturns
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PurchaseReturns PRIMARY KEY,
        ClientTenantId int NULL,
        CreatedAt datetime2 NOT NULL,
        GoodsReceiptNoteId int NOT NULL,
        ItemCount int NOT NULL,
        Notes nvarchar(max) NULL,
        OutletId int NOT NULL CONSTRAINT FK_PurchaseReturns_Outlets_OutletId REFERENCES dbo.Outlets(Id),
        Reason nvarchar(max) NOT NULL,
        ReturnDate datetime2 NOT NULL,
        ReturnNumber nvarchar(max) NOT NULL,
        SupplierId int NOT NULL,
        TotalAmount decimal(18,2) NOT NULL
    );
IF OBJECT_ID(N'dbo.PurchaseReturnLines', N'U') IS NULL
    CREATE TABLE dbo.PurchaseReturnLines
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PurchaseReturnLines PRIMARY KEY,
        GoodsReceiptNoteLineId int NOT NULL,
        LineTotal decimal(18,2) NOT NULL,
        ProductId int NOT NULL,
        ProductNameSnapshot nvarchar(max) NOT NULL,
        ProductVariantId int NULL,
        QuantityReturned int NOT NULL,
        UnitCost decimal(18,2) NOT NULL,
        VariantNameSnapshot nvarchar(max) NOT NULL,
        PurchaseReturnId int NULL CONSTRAINT FK_PurchaseReturnLines_PurchaseReturns_PurchaseReturnId REFERENCES dbo.PurchaseReturns(Id) ON DELETE CASCADE
    );");

            // These three have no entity: their columns are the ones the print procedures read and
            // write, sized as the procedure parameters. AddReceiptPrintProfiles inserts routes
            // without the station columns, hence their defaults; PaperProfile and the tuning
            // columns come with AddReceiptPrintProfiles and AddPrintTemplateTuning.
            migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.PrintRoutes', N'U') IS NULL
    CREATE TABLE dbo.PrintRoutes
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PrintRoutes PRIMARY KEY,
        ClientTenantId int NULL,
        OutletId int NULL CONSTRAINT FK_PrintRoutes_Outlets_OutletId REFERENCES dbo.Outlets(Id),
        RouteName nvarchar(120) NOT NULL,
        PrintType nvarchar(40) NOT NULL,
        ServiceMode nvarchar(40) NOT NULL CONSTRAINT DF_PrintRoutes_ServiceMode DEFAULT N'All',
        StationName nvarchar(80) NOT NULL CONSTRAINT DF_PrintRoutes_StationName DEFAULT N'',
        CounterName nvarchar(80) NOT NULL CONSTRAINT DF_PrintRoutes_CounterName DEFAULT N'All',
        CategoryIdsCsv nvarchar(500) NOT NULL CONSTRAINT DF_PrintRoutes_CategoryIdsCsv DEFAULT N'',
        DeviceAlias nvarchar(120) NOT NULL CONSTRAINT DF_PrintRoutes_DeviceAlias DEFAULT N'',
        PrinterName nvarchar(160) NOT NULL,
        ConnectionType nvarchar(40) NOT NULL,
        Address nvarchar(250) NOT NULL,
        Copies int NOT NULL,
        IsDefault bit NOT NULL,
        IsActive bit NOT NULL,
        UpdatedAt datetime2 NOT NULL
    );
IF OBJECT_ID(N'dbo.PrintJobs', N'U') IS NULL
    CREATE TABLE dbo.PrintJobs
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PrintJobs PRIMARY KEY,
        ClientTenantId int NULL,
        OutletId int NULL,
        PrintRouteId int NULL,
        PrintType nvarchar(40) NOT NULL,
        Title nvarchar(160) NOT NULL,
        HtmlContent nvarchar(max) NOT NULL,
        TextContent nvarchar(max) NOT NULL,
        ReferenceNumber nvarchar(60) NOT NULL,
        TableCode nvarchar(30) NOT NULL,
        Token nvarchar(40) NOT NULL,
        Status nvarchar(40) NOT NULL,
        Message nvarchar(500) NOT NULL,
        DispatchTarget nvarchar(250) NOT NULL,
        Copies int NOT NULL,
        Attempts int NOT NULL,
        CreatedAt datetime2 NOT NULL,
        UpdatedAt datetime2 NOT NULL,
        PrintedAt datetime2 NULL,
        FailedAt datetime2 NULL
    );
IF OBJECT_ID(N'dbo.PrintBridgeStatuses', N'U') IS NULL
    CREATE TABLE dbo.PrintBridgeStatuses
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_PrintBridgeStatuses PRIMARY KEY,
        OutletId int NULL,
        BridgeName nvarchar(120) NOT NULL CONSTRAINT UX_PrintBridgeStatuses_BridgeName UNIQUE,
        MachineName nvarchar(120) NOT NULL,
        ApiBaseUrl nvarchar(400) NOT NULL,
        DefaultPrinterName nvarchar(200) NOT NULL,
        LocalPrintersJson nvarchar(max) NOT NULL,
        AllowedTargetsJson nvarchar(max) NOT NULL,
        PollSeconds int NOT NULL,
        Message nvarchar(500) NOT NULL,
        IsOnline bit NOT NULL,
        LastSeenAt datetime2 NOT NULL,
        UpdatedAt datetime2 NOT NULL
    );");
        }

        /// <summary>
        /// Drops the tables children first, so no table goes while another still references it.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DROP TABLE IF EXISTS makes each drop a no-op when the table is already gone, so
            // rerunning Down or running it on a partly built schema does not stop at a missing
            // table. Each referencing table is dropped before its parent. For example,
            // InvoiceItems and Payments go before Invoices, and Outlets goes last but one because
            // most tables point to it. EF reverts migrations in reverse order, so later migrations
            // are undone before this one. A foreign key into these tables that is still in place
            // makes its DROP fail. Down does not know which tables Up skipped, so tables that
            // existed beforehand are dropped as well, along with their data.
            migrationBuilder.Sql(@"
DROP TABLE IF EXISTS dbo.PrintBridgeStatuses;
DROP TABLE IF EXISTS dbo.PrintJobs;
DROP TABLE IF EXISTS dbo.PrintRoutes;
DROP TABLE IF EXISTS dbo.PurchaseReturnLines;
DROP TABLE IF EXISTS dbo.PurchaseReturns;
DROP TABLE IF EXISTS dbo.PurchaseOrderLines;
DROP TABLE IF EXISTS dbo.PurchaseOrders;
DROP TABLE IF EXISTS dbo.OperatingExpenses;
DROP TABLE IF EXISTS dbo.InventoryAuditLogs;
DROP TABLE IF EXISTS dbo.StockMovements;
DROP TABLE IF EXISTS dbo.TableOrderItems;
DROP TABLE IF EXISTS dbo.TableOrders;
DROP TABLE IF EXISTS dbo.ParkedBillItems;
DROP TABLE IF EXISTS dbo.ParkedBills;
DROP TABLE IF EXISTS dbo.Payments;
DROP TABLE IF EXISTS dbo.InvoiceItems;
DROP TABLE IF EXISTS dbo.Invoices;
DROP TABLE IF EXISTS dbo.ShiftReconciliationLines;
DROP TABLE IF EXISTS dbo.ShiftSessions;
DROP TABLE IF EXISTS dbo.MenuProducts;
DROP TABLE IF EXISTS dbo.MenuCategories;
DROP TABLE IF EXISTS dbo.Menus;
DROP TABLE IF EXISTS dbo.DiningTables;
DROP TABLE IF EXISTS dbo.ProductVariantNames;
DROP TABLE IF EXISTS dbo.ProductUoms;
DROP TABLE IF EXISTS dbo.ProductVariants;
DROP TABLE IF EXISTS dbo.Products;
DROP TABLE IF EXISTS dbo.Categories;
DROP TABLE IF EXISTS dbo.Customers;
DROP TABLE IF EXISTS dbo.Outlets;
DROP TABLE IF EXISTS dbo.AppSettings;");
        }
    }
}
