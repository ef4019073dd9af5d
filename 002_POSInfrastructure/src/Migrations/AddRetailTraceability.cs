/*
 * Adds serial and batch stock tracking to the schema and the stored procedures that move stock
 * through it. Products gain a tracking mode and warranty length. Serial units and batch quantities
 * are kept per tenant and outlet, and each sale or return line writes ledger rows linking an
 * invoice item to a serial or batch. usp_Retail_ReceiveStock creates or tops up stock from goods
 * receipts. usp_Retail_AllocateInvoiceLine consumes it on sale and restores it on return, using
 * the sale ledger rows to find the original batches. Each SQL batch is guarded by existence
 * checks, or uses CREATE OR ALTER, so it can be reapplied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Adds the reusable retail traceability ledger and stock-level enforcement.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260719223000_CompleteRetailWorkflows")]
    public sealed class AddRetailTraceability : Migration
    {
        /// <summary>
        /// The schema batch must run before the procedures are created, because both procedures
        /// read and write the new tables. The allocation procedure's return path depends on Sale
        /// ledger rows written by its own sale path. For that path, AllocationType and
        /// OriginalAllocationId are the link between a return and the sale it reverses.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column adds are guarded by COL_LENGTH and tables by OBJECT_ID, so a partly applied
            // schema is completed rather than failing. Serial numbers are unique per tenant across
            // all outlets. Batches are unique per tenant, outlet, product, variant and batch
            // number. CK_RetailAllocation_Target forces each ledger row to point at exactly one
            // target: a serial with quantity 1, or a batch with a positive quantity. The tenant
            // predicates are added only when TenantFoundationPolicy exists and the table has no
            // predicate yet.
            migrationBuilder.Sql(@"
EXEC sys.sp_set_session_context @key=N'IsSuperAdmin',@value=1;
IF COL_LENGTH('dbo.Products','TrackingMode') IS NULL ALTER TABLE dbo.Products ADD TrackingMode nvarchar(20) NOT NULL CONSTRAINT DF_Products_TrackingMode DEFAULT N'None';
IF COL_LENGTH('dbo.Products','WarrantyMonths') IS NULL ALTER TABLE dbo.Products ADD WarrantyMonths int NOT NULL CONSTRAINT DF_Products_WarrantyMonths DEFAULT 0;
IF COL_LENGTH('dbo.GoodsReceiptNoteLines','SerialNumbersJson') IS NULL ALTER TABLE dbo.GoodsReceiptNoteLines ADD SerialNumbersJson nvarchar(max) NOT NULL CONSTRAINT DF_GrnLines_SerialNumbersJson DEFAULT N'[]';
IF NOT EXISTS(SELECT 1 FROM sys.check_constraints WHERE name=N'CK_Products_TrackingMode') EXEC(N'ALTER TABLE dbo.Products ADD CONSTRAINT CK_Products_TrackingMode CHECK(TrackingMode IN(N''None'',N''Serial'',N''Batch''))');

IF OBJECT_ID('dbo.ProductSerialItems','U') IS NULL
BEGIN
 CREATE TABLE dbo.ProductSerialItems(Id bigint IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,ProductId int NOT NULL,ProductVariantId int NULL,SerialNumber nvarchar(100) NOT NULL,Imei2 nvarchar(100) NOT NULL CONSTRAINT DF_Serial_Imei2 DEFAULT N'',Status nvarchar(20) NOT NULL CONSTRAINT DF_Serial_Status DEFAULT N'Available',WarrantyStartsAt datetime2 NULL,WarrantyEndsAt datetime2 NULL,SoldInvoiceItemId int NULL,CreatedAt datetime2 NOT NULL CONSTRAINT DF_Serial_Created DEFAULT SYSUTCDATETIME(),UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Serial_Updated DEFAULT SYSUTCDATETIME(),CONSTRAINT FK_Serial_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_Serial_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),CONSTRAINT FK_Serial_Product FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),CONSTRAINT FK_Serial_Variant FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id),CONSTRAINT FK_Serial_InvoiceItem FOREIGN KEY(SoldInvoiceItemId) REFERENCES dbo.InvoiceItems(Id),CONSTRAINT CK_Serial_Status CHECK(Status IN(N'Available',N'Reserved',N'Sold',N'Returned',N'Damaged')));
 CREATE UNIQUE INDEX UX_ProductSerialItems_Tenant_Serial ON dbo.ProductSerialItems(ClientTenantId,SerialNumber);
 CREATE INDEX IX_ProductSerialItems_Available ON dbo.ProductSerialItems(ClientTenantId,OutletId,ProductId,ProductVariantId,Status);
END;
IF OBJECT_ID('dbo.ProductBatches','U') IS NULL
BEGIN
 CREATE TABLE dbo.ProductBatches(Id bigint IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,OutletId int NOT NULL,ProductId int NOT NULL,ProductVariantId int NULL,BatchNumber nvarchar(80) NOT NULL,ManufacturedAt date NULL,ExpiresAt date NULL,Quantity int NOT NULL,ReservedQuantity int NOT NULL CONSTRAINT DF_Batch_Reserved DEFAULT 0,UnitCost decimal(18,2) NOT NULL CONSTRAINT DF_Batch_Cost DEFAULT 0,CreatedAt datetime2 NOT NULL CONSTRAINT DF_Batch_Created DEFAULT SYSUTCDATETIME(),UpdatedAt datetime2 NOT NULL CONSTRAINT DF_Batch_Updated DEFAULT SYSUTCDATETIME(),CONSTRAINT FK_Batch_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_Batch_Outlet FOREIGN KEY(OutletId) REFERENCES dbo.Outlets(Id),CONSTRAINT FK_Batch_Product FOREIGN KEY(ProductId) REFERENCES dbo.Products(Id),CONSTRAINT FK_Batch_Variant FOREIGN KEY(ProductVariantId) REFERENCES dbo.ProductVariants(Id),CONSTRAINT CK_Batch_Qty CHECK(Quantity>=0 AND ReservedQuantity>=0 AND ReservedQuantity<=Quantity));
 CREATE UNIQUE INDEX UX_ProductBatches_Item ON dbo.ProductBatches(ClientTenantId,OutletId,ProductId,ProductVariantId,BatchNumber);
 CREATE INDEX IX_ProductBatches_Expiry ON dbo.ProductBatches(ClientTenantId,OutletId,ExpiresAt) INCLUDE(Quantity,ReservedQuantity);
END;
IF OBJECT_ID('dbo.RetailInventoryAllocations','U') IS NULL
BEGIN
 CREATE TABLE dbo.RetailInventoryAllocations(Id bigint IDENTITY PRIMARY KEY,ClientTenantId int NOT NULL,InvoiceItemId int NOT NULL,ProductSerialItemId bigint NULL,ProductBatchId bigint NULL,Quantity int NOT NULL,AllocationType nvarchar(20) NOT NULL,OriginalAllocationId bigint NULL,CreatedAt datetime2 NOT NULL CONSTRAINT DF_RetailAllocation_Created DEFAULT SYSUTCDATETIME(),CONSTRAINT FK_RetailAllocation_Tenant FOREIGN KEY(ClientTenantId) REFERENCES dbo.ClientTenants(Id),CONSTRAINT FK_RetailAllocation_InvoiceItem FOREIGN KEY(InvoiceItemId) REFERENCES dbo.InvoiceItems(Id),CONSTRAINT FK_RetailAllocation_Serial FOREIGN KEY(ProductSerialItemId) REFERENCES dbo.ProductSerialItems(Id),CONSTRAINT FK_RetailAllocation_Batch FOREIGN KEY(ProductBatchId) REFERENCES dbo.ProductBatches(Id),CONSTRAINT FK_RetailAllocation_Original FOREIGN KEY(OriginalAllocationId) REFERENCES dbo.RetailInventoryAllocations(Id),CONSTRAINT CK_RetailAllocation_Target CHECK((ProductSerialItemId IS NOT NULL AND ProductBatchId IS NULL AND Quantity=1) OR (ProductSerialItemId IS NULL AND ProductBatchId IS NOT NULL AND Quantity>0)),CONSTRAINT CK_RetailAllocation_Type CHECK(AllocationType IN(N'Sale',N'Return')));
 CREATE INDEX IX_RetailInventoryAllocations_InvoiceItem ON dbo.RetailInventoryAllocations(InvoiceItemId);
END;
IF EXISTS(SELECT 1 FROM sys.security_policies WHERE name=N'TenantFoundationPolicy')
BEGIN
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.ProductSerialItems')) BEGIN EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.ProductSerialItems'); EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.ProductSerialItems AFTER INSERT'); END;
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.ProductBatches')) BEGIN EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.ProductBatches'); EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.ProductBatches AFTER INSERT'); END;
 IF NOT EXISTS(SELECT 1 FROM sys.security_predicates WHERE target_object_id=OBJECT_ID(N'dbo.RetailInventoryAllocations')) BEGIN EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD FILTER PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.RetailInventoryAllocations'); EXEC(N'ALTER SECURITY POLICY Security.TenantFoundationPolicy ADD BLOCK PREDICATE Security.fn_TenantAccess(ClientTenantId) ON dbo.RetailInventoryAllocations AFTER INSERT'); END;
END;");

            // In Serial mode, the number of non-blank JSON values must equal @Quantity: 3 units
            // need 3 serials, or error 51020 is raised. Serials are trimmed before comparing and
            // storing. A serial already held by the tenant raises 51021, and the unique index
            // rejects a repeat inside the same list. In Batch mode, the procedure first tries to
            // update the matching batch, where ISNULL lets a null variant match a null variant. It
            // adds the received quantity, keeps the old expiry when none is given, and takes the
            // latest unit cost. If no row was updated, it inserts a new batch. XACT_ABORT makes
            // any runtime error roll back an open transaction.
            migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_Retail_ReceiveStock
 @ClientTenantId int,@OutletId int,@ProductId int,@ProductVariantId int=NULL,@TrackingMode nvarchar(20),@Quantity int,@BatchNumber nvarchar(80)=NULL,@ExpiryDate date=NULL,@UnitCost decimal(18,2)=0,@SerialJson nvarchar(max)=N'[]'
AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON;
 IF @TrackingMode=N'Serial'
 BEGIN
  IF (SELECT COUNT(*) FROM OPENJSON(@SerialJson) WHERE NULLIF(LTRIM(RTRIM(CONVERT(nvarchar(100),[value]))),N'') IS NOT NULL)<>@Quantity THROW 51020,'Enter one unique serial or IMEI for every received unit.',1;
  IF EXISTS(SELECT 1 FROM OPENJSON(@SerialJson) j JOIN dbo.ProductSerialItems s ON s.ClientTenantId=@ClientTenantId AND s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value])))) THROW 51021,'A serial or IMEI already exists.',1;
  INSERT dbo.ProductSerialItems(ClientTenantId,OutletId,ProductId,ProductVariantId,SerialNumber,Status) SELECT @ClientTenantId,@OutletId,@ProductId,@ProductVariantId,LTRIM(RTRIM(CONVERT(nvarchar(100),[value]))),N'Available' FROM OPENJSON(@SerialJson);
 END
 ELSE IF @TrackingMode=N'Batch'
 BEGIN
  IF NULLIF(LTRIM(RTRIM(@BatchNumber)),N'') IS NULL THROW 51022,'Batch number is required.',1;
  UPDATE dbo.ProductBatches WITH(UPDLOCK,HOLDLOCK) SET Quantity=Quantity+@Quantity,ExpiresAt=COALESCE(@ExpiryDate,ExpiresAt),UnitCost=@UnitCost,UpdatedAt=SYSUTCDATETIME() WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND ProductId=@ProductId AND ISNULL(ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND BatchNumber=@BatchNumber;
  IF @@ROWCOUNT=0 INSERT dbo.ProductBatches(ClientTenantId,OutletId,ProductId,ProductVariantId,BatchNumber,ExpiresAt,Quantity,UnitCost) VALUES(@ClientTenantId,@OutletId,@ProductId,@ProductVariantId,LTRIM(RTRIM(@BatchNumber)),@ExpiryDate,@Quantity,@UnitCost);
 END
END");

            // Serial sales lock and count matching Available serials at this outlet for this
            // product/variant, then write one Sale ledger row each. The status is flipped to Sold
            // only afterwards, because the insert filters on Available. Warranty runs from now for
            // @WarrantyMonths, so 12 months ends a year later. Serial returns need every serial to
            // be Sold on an item of @OriginalInvoiceId. Each Return row links to that serial's
            // newest Sale row, because a device can be resold. It is written before
            // SoldInvoiceItemId is cleared, since the join needs that value. Batch returns walk
            // the original Sale rows in Id order, giving back at most each row's unreturned
            // quantity.
            migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_Retail_AllocateInvoiceLine
 @ClientTenantId int,@OutletId int,@InvoiceItemId int,@OriginalInvoiceId int=NULL,@ProductId int,@ProductVariantId int=NULL,@TrackingMode nvarchar(20),@Quantity int,@IsReturn bit,@WarrantyMonths int=0,@SerialJson nvarchar(max)=N'[]'
AS
BEGIN
 SET NOCOUNT ON; SET XACT_ABORT ON;
 IF @TrackingMode=N'Serial'
 BEGIN
  IF (SELECT COUNT(*) FROM OPENJSON(@SerialJson) WHERE NULLIF(LTRIM(RTRIM(CONVERT(nvarchar(100),[value]))),N'') IS NOT NULL)<>@Quantity THROW 51023,'Scan one serial or IMEI for every unit.',1;
  IF @IsReturn=0
  BEGIN
   IF (SELECT COUNT(*) FROM dbo.ProductSerialItems s WITH(UPDLOCK,HOLDLOCK) JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) WHERE s.ClientTenantId=@ClientTenantId AND s.OutletId=@OutletId AND s.ProductId=@ProductId AND ISNULL(s.ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND s.Status=N'Available')<>@Quantity THROW 51024,'A selected serial is unavailable or belongs to another item.',1;
   INSERT dbo.RetailInventoryAllocations(ClientTenantId,InvoiceItemId,ProductSerialItemId,ProductBatchId,Quantity,AllocationType,OriginalAllocationId) SELECT @ClientTenantId,@InvoiceItemId,s.Id,NULL,1,N'Sale',NULL FROM dbo.ProductSerialItems s JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) WHERE s.ClientTenantId=@ClientTenantId AND s.OutletId=@OutletId AND s.ProductId=@ProductId AND ISNULL(s.ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND s.Status=N'Available';
   UPDATE s SET Status=N'Sold',SoldInvoiceItemId=@InvoiceItemId,WarrantyStartsAt=SYSUTCDATETIME(),WarrantyEndsAt=DATEADD(month,@WarrantyMonths,SYSUTCDATETIME()),UpdatedAt=SYSUTCDATETIME() FROM dbo.ProductSerialItems s JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) WHERE s.ClientTenantId=@ClientTenantId AND s.OutletId=@OutletId AND s.ProductId=@ProductId AND ISNULL(s.ProductVariantId,0)=ISNULL(@ProductVariantId,0);
  END
  ELSE
  BEGIN
   IF (SELECT COUNT(*) FROM dbo.ProductSerialItems s WITH(UPDLOCK,HOLDLOCK) JOIN dbo.InvoiceItems oi ON oi.Id=s.SoldInvoiceItemId JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) WHERE oi.InvoiceId=@OriginalInvoiceId AND s.Status=N'Sold')<>@Quantity THROW 51025,'Return the exact serial sold on the original invoice.',1;
   INSERT dbo.RetailInventoryAllocations(ClientTenantId,InvoiceItemId,ProductSerialItemId,Quantity,AllocationType,OriginalAllocationId) SELECT @ClientTenantId,@InvoiceItemId,s.Id,1,N'Return',a.Id FROM dbo.ProductSerialItems s JOIN dbo.InvoiceItems oi ON oi.Id=s.SoldInvoiceItemId JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value]))) OUTER APPLY(SELECT TOP(1) x.Id FROM dbo.RetailInventoryAllocations x WHERE x.ProductSerialItemId=s.Id AND x.AllocationType=N'Sale' ORDER BY x.Id DESC)a WHERE oi.InvoiceId=@OriginalInvoiceId;
   UPDATE s SET Status=N'Available',SoldInvoiceItemId=NULL,WarrantyStartsAt=NULL,WarrantyEndsAt=NULL,UpdatedAt=SYSUTCDATETIME() FROM dbo.ProductSerialItems s JOIN OPENJSON(@SerialJson) j ON s.SerialNumber=LTRIM(RTRIM(CONVERT(nvarchar(100),j.[value])));
  END
 END
 ELSE IF @TrackingMode=N'Batch'
 BEGIN
  DECLARE @remaining int=@Quantity,@batchId bigint,@available int,@take int;
  IF @IsReturn=0
  BEGIN
   WHILE @remaining>0
   BEGIN
    SELECT TOP(1) @batchId=Id,@available=Quantity-ReservedQuantity FROM dbo.ProductBatches WITH(UPDLOCK,HOLDLOCK) WHERE ClientTenantId=@ClientTenantId AND OutletId=@OutletId AND ProductId=@ProductId AND ISNULL(ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND Quantity>ReservedQuantity AND (ExpiresAt IS NULL OR ExpiresAt>=CONVERT(date,SYSUTCDATETIME())) ORDER BY CASE WHEN ExpiresAt IS NULL THEN 1 ELSE 0 END,ExpiresAt,Id;
    IF @batchId IS NULL THROW 51026,'Insufficient non-expired batch stock.',1;
    SET @take=IIF(@available<@remaining,@available,@remaining); UPDATE dbo.ProductBatches SET Quantity=Quantity-@take,UpdatedAt=SYSUTCDATETIME() WHERE Id=@batchId; INSERT dbo.RetailInventoryAllocations(ClientTenantId,InvoiceItemId,ProductBatchId,Quantity,AllocationType) VALUES(@ClientTenantId,@InvoiceItemId,@batchId,@take,N'Sale'); SET @remaining-=@take; SET @batchId=NULL;
   END
  END
  ELSE
  BEGIN
   DECLARE allocation_cursor CURSOR LOCAL FAST_FORWARD FOR SELECT a.Id,a.ProductBatchId,a.Quantity-ISNULL((SELECT SUM(r.Quantity) FROM dbo.RetailInventoryAllocations r WHERE r.OriginalAllocationId=a.Id AND r.AllocationType=N'Return'),0) FROM dbo.RetailInventoryAllocations a JOIN dbo.InvoiceItems oi ON oi.Id=a.InvoiceItemId WHERE oi.InvoiceId=@OriginalInvoiceId AND oi.ProductId=@ProductId AND ISNULL(oi.ProductVariantId,0)=ISNULL(@ProductVariantId,0) AND a.AllocationType=N'Sale' ORDER BY a.Id;
   DECLARE @originalId bigint; OPEN allocation_cursor; FETCH NEXT FROM allocation_cursor INTO @originalId,@batchId,@available;
   WHILE @@FETCH_STATUS=0 AND @remaining>0 BEGIN IF @available>0 BEGIN SET @take=IIF(@available<@remaining,@available,@remaining); UPDATE dbo.ProductBatches WITH(UPDLOCK,HOLDLOCK) SET Quantity=Quantity+@take,UpdatedAt=SYSUTCDATETIME() WHERE Id=@batchId; INSERT dbo.RetailInventoryAllocations(ClientTenantId,InvoiceItemId,ProductBatchId,Quantity,AllocationType,OriginalAllocationId) VALUES(@ClientTenantId,@InvoiceItemId,@batchId,@take,N'Return',@originalId); SET @remaining-=@take; END; FETCH NEXT FROM allocation_cursor INTO @originalId,@batchId,@available; END; CLOSE allocation_cursor; DEALLOCATE allocation_cursor;
   IF @remaining>0 THROW 51027,'Return quantity exceeds the original batch allocation.',1;
  END
 END
END");
        }

        /// <summary>
        /// Rolling back keeps the added columns, tables, policy predicates and procedures.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
