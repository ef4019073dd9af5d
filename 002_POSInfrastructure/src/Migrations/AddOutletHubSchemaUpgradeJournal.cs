/*
 * Creates a SQL Server journal table that records each migration id applied for a given hub
 * version, with the UTC time and the machine name; Down drops it again.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations
{
    /// <summary>
    /// Adds the local Outlet Hub upgrade journal.
    ///
    /// The journal is deployed as an idempotent table migration
    /// instead of an Entity Framework model change.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20260726213000_AddOutletHubSchemaUpgradeJournal")]
    public class AddOutletHubSchemaUpgradeJournal : Migration
    {
        /// <summary>
        /// The OBJECT_ID check wraps both the table and its index, so rerunning Up on a database
        /// that already has the table changes nothing.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The unique pair of MigrationId and HubVersion allows one row per migration per hub
            // version. Inserts that omit AppliedAtUtc or MachineName get the server's UTC time and
            // an empty name.
            migrationBuilder.Sql(
@"IF OBJECT_ID(N'dbo.OutletHubSchemaUpgradeJournal', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.OutletHubSchemaUpgradeJournal
    (
        Id bigint IDENTITY(1,1) NOT NULL
            CONSTRAINT PK_OutletHubSchemaUpgradeJournal PRIMARY KEY,
        MigrationId nvarchar(150) NOT NULL,
        HubVersion nvarchar(40) NOT NULL,
        AppliedAtUtc datetime2 NOT NULL
            CONSTRAINT DF_OutletHubSchemaUpgradeJournal_AppliedAtUtc DEFAULT SYSUTCDATETIME(),
        MachineName nvarchar(128) NOT NULL
            CONSTRAINT DF_OutletHubSchemaUpgradeJournal_MachineName DEFAULT N'',
        CONSTRAINT UX_OutletHubSchemaUpgradeJournal_MigrationVersion
            UNIQUE (MigrationId, HubVersion)
    );

    CREATE INDEX IX_OutletHubSchemaUpgradeJournal_AppliedAtUtc
        ON dbo.OutletHubSchemaUpgradeJournal(AppliedAtUtc DESC);
END;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.OutletHubSchemaUpgradeJournal;");
        }
    }
}
