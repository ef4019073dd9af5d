/*
 * Entity Framework Core context for the POS entities that also acts as the unit of work, so the
 * services open transactions and save on the same context. Every decimal property is given
 * precision 18 and scale 2. The model configuration sets AppSetting's key and makes parked bill,
 * table order and shift reconciliation lines required children of their parent.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Entities;

namespace POS.Infrastructure.Data;

/// <summary>
/// The IUnitOfWork members below work through this context's Database facade.
/// </summary>
public class PosDbContext : DbContext, IUnitOfWork
{
    public PosDbContext(DbContextOptions<PosDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each set is fetched through Set&lt;T&gt;() when it is read; none is stored in a field.
    /// </summary>
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<DiningTable> DiningTables => Set<DiningTable>();
    public DbSet<DiscountCoupon> DiscountCoupons => Set<DiscountCoupon>();
    public DbSet<GoodsReceiptNoteLine> GoodsReceiptNoteLines => Set<GoodsReceiptNoteLine>();
    public DbSet<GoodsReceiptNote> GoodsReceiptNotes => Set<GoodsReceiptNote>();
    public DbSet<InventoryAuditLog> InventoryAuditLogs => Set<InventoryAuditLog>();
    public DbSet<InventoryBalance> InventoryBalances => Set<InventoryBalance>();
    public DbSet<InvoiceItem> InvoiceItems => Set<InvoiceItem>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<MenuProduct> MenuProducts => Set<MenuProduct>();
    public DbSet<Menu> Menus => Set<Menu>();
    public DbSet<OperatingExpense> OperatingExpenses => Set<OperatingExpense>();
    public DbSet<Outlet> Outlets => Set<Outlet>();
    public DbSet<ParkedBillItem> ParkedBillItems => Set<ParkedBillItem>();
    public DbSet<ParkedBill> ParkedBills => Set<ParkedBill>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<ProductUom> ProductUoms => Set<ProductUom>();
    public DbSet<ProductVariantName> ProductVariantNames => Set<ProductVariantName>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<PurchaseOrderLine> PurchaseOrderLines => Set<PurchaseOrderLine>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseReturnLine> PurchaseReturnLines => Set<PurchaseReturnLine>();
    public DbSet<PurchaseReturn> PurchaseReturns => Set<PurchaseReturn>();
    public DbSet<ShiftReconciliationLine> ShiftReconciliationLines => Set<ShiftReconciliationLine>();
    public DbSet<ShiftSession> ShiftSessions => Set<ShiftSession>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<TableOrderItem> TableOrderItems => Set<TableOrderItem>();
    public DbSet<TableOrder> TableOrders => Set<TableOrder>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // All decimal columns keep 2 decimal places, the same scale the billing code rounds to.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // AppSetting is keyed by its Key property rather than by a convention id.
        modelBuilder.Entity<AppSetting>().HasKey(setting => setting.Key);
        // Lines belong to their bill, order or shift: a line taken out of the collection is deleted.
        modelBuilder.Entity<ParkedBill>().HasMany(bill => bill.Items).WithOne().IsRequired();
        modelBuilder.Entity<TableOrder>().HasMany(order => order.Items).WithOne().IsRequired();
        modelBuilder.Entity<ShiftSession>().HasMany(shift => shift.ReconciliationLines).WithOne().IsRequired();
    }

    /// <summary>
    /// Starts a transaction on the context's connection; later SaveChanges calls on this context
    /// run inside it until commit or rollback.
    /// </summary>
    public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        await Database.BeginTransactionAsync(cancellationToken);
    }

    public Task CommitTransactionAsync(CancellationToken cancellationToken = default)
    {
        return Database.CommitTransactionAsync(cancellationToken);
    }

    /// <summary>
    /// Discards every change saved within the current transaction.
    /// </summary>
    public Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
    {
        return Database.RollbackTransactionAsync(cancellationToken);
    }
}
