/*
 * Adds staff-assignment columns to the Invoices, ParkedBills and TableOrders tables, and Down
 * removes them again. When Up is done, each of the three tables has the same four columns: a
 * required assignee text, a required role text, an optional staff user id and an optional staff
 * name. Invoices gets all four as new columns. ParkedBills and TableOrders already have AssignedTo
 * at 60 characters, so for them that column is only widened to 120 and the other three are added.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to PosDbContext. The numeric prefix of the
    /// Migration id decides where it runs in the ordered chain of migrations.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260615204500_AddBillAssignmentFields")]
    public class AddBillAssignmentFields : Migration
    {
        /// <summary>
        /// The columns are added before the three indexes at the end, because an index can only be
        /// built on a column that already exists.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing invoice rows cannot hold NULL in this required column, so the default fills
            // them. An invoice saved before this migration reads AssignedTo = 'Counter Desk' and
            // AssignedRole = 'Counter Desk', with both staff columns NULL.
            migrationBuilder.AddColumn<string>(
                name: "AssignedTo",
                table: "Invoices",
                type: "nvarchar(120)",
                maxLength: 120,
                nullable: false,
                defaultValue: "Counter Desk");

            // The role column also defaults to 'Counter Desk', but its limit is 40 characters
            // rather than the 120 used for AssignedTo.
            migrationBuilder.AddColumn<string>(
                name: "AssignedRole",
                table: "Invoices",
                type: "nvarchar(40)",
                maxLength: 40,
                nullable: false,
                defaultValue: "Counter Desk");

            // This column is nullable and has no default, so every existing row gets NULL here.
            // The index created at the end of Up covers lookups by this id.
            migrationBuilder.AddColumn<int>(
                name: "AssignedStaffUserId",
                table: "Invoices",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AssignedStaffName",
                table: "Invoices",
                type: "nvarchar(120)",
                maxLength: 120,
                nullable: true);

            // Widening from 60 to 120 characters keeps every stored value and brings this column
            // to the same width as the Invoices column.
            migrationBuilder.AlterColumn<string>(
                name: "AssignedTo",
                table: "ParkedBills",
                type: "nvarchar(120)",
                maxLength: 120,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(60)",
                oldMaxLength: 60,
                oldNullable: false);

            // ParkedBills gets the same role and staff columns as Invoices, and existing rows get
            // the same 'Counter Desk' default.
            migrationBuilder.AddColumn<string>(
                name: "AssignedRole",
                table: "ParkedBills",
                type: "nvarchar(40)",
                maxLength: 40,
                nullable: false,
                defaultValue: "Counter Desk");

            migrationBuilder.AddColumn<int>(
                name: "AssignedStaffUserId",
                table: "ParkedBills",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AssignedStaffName",
                table: "ParkedBills",
                type: "nvarchar(120)",
                maxLength: 120,
                nullable: true);

            migrationBuilder.AlterColumn<string>(
                name: "AssignedTo",
                table: "TableOrders",
                type: "nvarchar(120)",
                maxLength: 120,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(60)",
                oldMaxLength: 60,
                oldNullable: false);

            migrationBuilder.AddColumn<string>(
                name: "AssignedRole",
                table: "TableOrders",
                type: "nvarchar(40)",
                maxLength: 40,
                nullable: false,
                defaultValue: "Counter Desk");

            migrationBuilder.AddColumn<int>(
                name: "AssignedStaffUserId",
                table: "TableOrders",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AssignedStaffName",
                table: "TableOrders",
                type: "nvarchar(120)",
                maxLength: 120,
                nullable: true);

            // These are plain non-unique indexes, so many rows in a table may share one
            // AssignedStaffUserId. Rows whose value is NULL are indexed as well.
            migrationBuilder.CreateIndex(
                name: "IX_Invoices_AssignedStaffUserId",
                table: "Invoices",
                column: "AssignedStaffUserId");

            migrationBuilder.CreateIndex(
                name: "IX_ParkedBills_AssignedStaffUserId",
                table: "ParkedBills",
                column: "AssignedStaffUserId");

            migrationBuilder.CreateIndex(
                name: "IX_TableOrders_AssignedStaffUserId",
                table: "TableOrders",
                column: "AssignedStaffUserId");
        }

        /// <summary>
        /// Down reverses Up in the opposite order. It drops the indexes first, because SQL Server
        /// will not drop a column that an index still references. It then drops the columns and
        /// finally narrows the widened columns.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_TableOrders_AssignedStaffUserId",
                table: "TableOrders");

            migrationBuilder.DropIndex(
                name: "IX_ParkedBills_AssignedStaffUserId",
                table: "ParkedBills");

            migrationBuilder.DropIndex(
                name: "IX_Invoices_AssignedStaffUserId",
                table: "Invoices");

            // AssignedTo is dropped only from Invoices, where Up created it. ParkedBills and
            // TableOrders keep their AssignedTo, which is only narrowed further down.
            migrationBuilder.DropColumn(
                name: "AssignedTo",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "AssignedRole",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "AssignedStaffUserId",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "AssignedStaffName",
                table: "Invoices");

            migrationBuilder.DropColumn(
                name: "AssignedRole",
                table: "ParkedBills");

            migrationBuilder.DropColumn(
                name: "AssignedStaffUserId",
                table: "ParkedBills");

            migrationBuilder.DropColumn(
                name: "AssignedStaffName",
                table: "ParkedBills");

            migrationBuilder.DropColumn(
                name: "AssignedRole",
                table: "TableOrders");

            migrationBuilder.DropColumn(
                name: "AssignedStaffUserId",
                table: "TableOrders");

            migrationBuilder.DropColumn(
                name: "AssignedStaffName",
                table: "TableOrders");

            // Narrowing back to 60 characters requires that no stored AssignedTo value is longer
            // than 60. SQL Server rejects the change rather than truncate such a value.
            migrationBuilder.AlterColumn<string>(
                name: "AssignedTo",
                table: "ParkedBills",
                type: "nvarchar(60)",
                maxLength: 60,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(120)",
                oldMaxLength: 120,
                oldNullable: false);

            migrationBuilder.AlterColumn<string>(
                name: "AssignedTo",
                table: "TableOrders",
                type: "nvarchar(60)",
                maxLength: 60,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "nvarchar(120)",
                oldMaxLength: 120,
                oldNullable: false);
        }
    }
}
