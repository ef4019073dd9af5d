/*
 * Adds a non-null IsSalesReturn flag to Invoices, false for rows already present, with no
 * existence check, so Up fails if the column is already there. Down drops it, and EF Core's SQL
 * Server generator drops the bound default first.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260617031500_AddInvoiceSalesReturnFlag")]
    public class AddInvoiceSalesReturnFlag : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<bool>(
                name: "IsSalesReturn",
                table: "Invoices",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "IsSalesReturn",
                table: "Invoices");
        }
    }
}
