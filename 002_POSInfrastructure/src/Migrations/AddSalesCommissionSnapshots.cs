/*
 * Adds a sales commission percentage to products, and to invoice items a percentage, an eligible
 * amount and a commission amount. Down removes the same four columns. Every column is non-nullable
 * with a default of 0, so rows that already exist get zero instead of failing the change.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260719150000_AddSalesCommissionSnapshots")]
    public class AddSalesCommissionSnapshots : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // decimal(5,2) holds values up to 999.99 with two decimal places. The invoice item
            // amounts use decimal(18,2).
            migrationBuilder.AddColumn<decimal>("SalesCommissionPercent", "Products", "decimal(5,2)", precision: 5, scale: 2, nullable: false, defaultValue: 0m);
            migrationBuilder.AddColumn<decimal>("SalesCommissionPercent", "InvoiceItems", "decimal(5,2)", precision: 5, scale: 2, nullable: false, defaultValue: 0m);
            migrationBuilder.AddColumn<decimal>("CommissionEligibleAmount", "InvoiceItems", "decimal(18,2)", precision: 18, scale: 2, nullable: false, defaultValue: 0m);
            migrationBuilder.AddColumn<decimal>("SalesCommissionAmount", "InvoiceItems", "decimal(18,2)", precision: 18, scale: 2, nullable: false, defaultValue: 0m);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any commission values stored in them.
            migrationBuilder.DropColumn("SalesCommissionPercent", "Products");
            migrationBuilder.DropColumn("SalesCommissionPercent", "InvoiceItems");
            migrationBuilder.DropColumn("CommissionEligibleAmount", "InvoiceItems");
            migrationBuilder.DropColumn("SalesCommissionAmount", "InvoiceItems");
        }
    }
}
