/*
 * Adds a non-null IsSalesReturn flag to TableOrders and ParkedBills, with false as the value for
 * rows already present; Down drops both columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20260617032500_AddBillDraftSalesReturnFlags")]
    public class AddBillDraftSalesReturnFlags : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Unlike the SQL-script migrations here, these calls carry no existence check, so
            // neither table may already hold an IsSalesReturn column when Up runs.
            migrationBuilder.AddColumn<bool>(
                name: "IsSalesReturn",
                table: "TableOrders",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsSalesReturn",
                table: "ParkedBills",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // On SQL Server, EF Core's DropColumn first drops the default constraint bound to the
            // column, then the column.
            migrationBuilder.DropColumn(
                name: "IsSalesReturn",
                table: "TableOrders");

            migrationBuilder.DropColumn(
                name: "IsSalesReturn",
                table: "ParkedBills");
        }
    }
}
