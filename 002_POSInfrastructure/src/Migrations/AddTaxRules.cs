/*
 * Creates GST tax rules scoped by ClientTenantId, plus owner-admin procedures to list, save and
 * delete them. Listing seeds two starter rules for a tenant with none. Saving keeps names unique
 * within a tenant and moves the default flag. Deleting refuses the default rule. Rows with a NULL
 * tenant form their own shared scope, which the save procedure matches by comparing NULL as -1.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260504102000_AddTaxRules")]
public class AddTaxRules : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The unique index on ClientTenantId and Name backs the save procedure's duplicate check.
        // SQL Server treats NULL tenants as equal in a unique index, so shared rules also need
        // distinct names.
        migrationBuilder.Sql(@"
IF OBJECT_ID(N'dbo.TaxRules', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.TaxRules
    (
        Id INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_TaxRules PRIMARY KEY,
        ClientTenantId INT NULL,
        Name NVARCHAR(80) NOT NULL,
        GstType NVARCHAR(30) NOT NULL CONSTRAINT DF_TaxRules_GstType DEFAULT('CGST + SGST'),
        GstPercent DECIMAL(9,2) NOT NULL CONSTRAINT DF_TaxRules_GstPercent DEFAULT(0),
        CessPercent DECIMAL(9,2) NOT NULL CONSTRAINT DF_TaxRules_CessPercent DEFAULT(0),
        IsDefault BIT NOT NULL CONSTRAINT DF_TaxRules_IsDefault DEFAULT(0),
        IsActive BIT NOT NULL CONSTRAINT DF_TaxRules_IsActive DEFAULT(1),
        CreatedAt DATETIME2 NOT NULL CONSTRAINT DF_TaxRules_CreatedAt DEFAULT(SYSUTCDATETIME()),
        UpdatedAt DATETIME2 NOT NULL CONSTRAINT DF_TaxRules_UpdatedAt DEFAULT(SYSUTCDATETIME())
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_TaxRules_ClientTenantId_IsActive' AND object_id = OBJECT_ID(N'dbo.TaxRules'))
    CREATE INDEX IX_TaxRules_ClientTenantId_IsActive ON dbo.TaxRules(ClientTenantId, IsActive);

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_TaxRules_ClientTenantId_Name' AND object_id = OBJECT_ID(N'dbo.TaxRules'))
    CREATE UNIQUE INDEX UX_TaxRules_ClientTenantId_Name ON dbo.TaxRules(ClientTenantId, Name);
");

        // Seeds only when a tenant is passed and has no rules at all, adding a 5% CGST + SGST
        // default and a 0% exempt rule. A NULL tenant seeds nothing and lists every rule.
        // ProductCount is always 0 here. Results list the default first, then active rules, then
        // sort by rate and name.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetTaxRules
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        IF @ClientTenantId IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM dbo.TaxRules WHERE ClientTenantId = @ClientTenantId)
        BEGIN
            INSERT INTO dbo.TaxRules (ClientTenantId, Name, GstType, GstPercent, CessPercent, IsDefault, IsActive)
            VALUES
                (@ClientTenantId, N'GST 5% Food', N'CGST + SGST', 5, 0, 1, 1),
                (@ClientTenantId, N'GST 0% Exempt', N'Exempt', 0, 0, 0, 1);
        END

        SELECT
            Id,
            Name,
            GstType,
            GstPercent,
            CessPercent,
            IsDefault,
            IsActive,
            CAST(0 AS INT) AS ProductCount,
            UpdatedAt
        FROM dbo.TaxRules
        WHERE (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId)
        ORDER BY IsDefault DESC, IsActive DESC, GstPercent, Name;
    END TRY
    BEGIN CATCH
        THROW;
    END CATCH
END;
");

        // Runs in one transaction, so if the final insert or update fails, the earlier default
        // reset is rolled back too. A blank or whitespace-only name raises 51020. When editing
        // without a tenant, the tenant is read from the existing row, so the name check and
        // default reset stay within that rule's scope. Names are compared trimmed and
        // case-insensitively, so ' Food ' clashes with 'FOOD'. Setting IsDefault first clears the
        // flag on every rule in scope, leaving this rule as the only default. A positive @Id
        // outside the tenant falls through to an insert.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertTaxRule
    @Id INT = 0,
    @Name NVARCHAR(80),
    @GstType NVARCHAR(30),
    @GstPercent DECIMAL(9,2),
    @CessPercent DECIMAL(9,2),
    @IsDefault BIT,
    @IsActive BIT,
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF NULLIF(LTRIM(RTRIM(@Name)), N'') IS NULL
            THROW 51020, 'Tax rule name is required.', 1;

        IF @ClientTenantId IS NULL AND @Id > 0
            SELECT @ClientTenantId = ClientTenantId FROM dbo.TaxRules WHERE Id = @Id;

        IF EXISTS (
            SELECT 1
            FROM dbo.TaxRules
            WHERE ISNULL(ClientTenantId, -1) = ISNULL(@ClientTenantId, -1)
              AND UPPER(Name) = UPPER(LTRIM(RTRIM(@Name)))
              AND Id <> ISNULL(NULLIF(@Id, 0), -1)
        )
            THROW 51021, 'A tax rule with this name already exists.', 1;

        IF @IsDefault = 1
        BEGIN
            UPDATE dbo.TaxRules
            SET IsDefault = 0,
                UpdatedAt = SYSUTCDATETIME()
            WHERE ISNULL(ClientTenantId, -1) = ISNULL(@ClientTenantId, -1);
        END

        IF @Id > 0 AND EXISTS (SELECT 1 FROM dbo.TaxRules WHERE Id = @Id AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId))
        BEGIN
            UPDATE dbo.TaxRules
            SET Name = LTRIM(RTRIM(@Name)),
                GstType = @GstType,
                GstPercent = @GstPercent,
                CessPercent = @CessPercent,
                IsDefault = @IsDefault,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id;
        END
        ELSE
        BEGIN
            INSERT INTO dbo.TaxRules (ClientTenantId, Name, GstType, GstPercent, CessPercent, IsDefault, IsActive)
            VALUES (@ClientTenantId, LTRIM(RTRIM(@Name)), @GstType, @GstPercent, @CessPercent, @IsDefault, @IsActive);

            SET @Id = CONVERT(INT, SCOPE_IDENTITY());
        END

        COMMIT TRANSACTION;

        SELECT
            Id,
            Name,
            GstType,
            GstPercent,
            CessPercent,
            IsDefault,
            IsActive,
            CAST(0 AS INT) AS ProductCount,
            UpdatedAt
        FROM dbo.TaxRules
        WHERE Id = @Id;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;
");

        // Raises 51022 when the rule is the default, checked before the delete. An Id that matches
        // no rule in the tenant deletes nothing and raises no error.
        migrationBuilder.Sql(@"
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_DeleteTaxRule
    @Id INT,
    @ClientTenantId INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        IF EXISTS (SELECT 1 FROM dbo.TaxRules WHERE Id = @Id AND IsDefault = 1)
            THROW 51022, 'Default tax rule cannot be deleted. Make another rule default first.', 1;

        DELETE FROM dbo.TaxRules
        WHERE Id = @Id
          AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END;
");
    }

    /// <summary>
    /// Drops the procedures, then the table. IF EXISTS keeps each statement harmless when the
    /// object is already gone.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_DeleteTaxRule;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_UpsertTaxRule;");
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_OwnerAdmin_GetTaxRules;");
        migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.TaxRules;");
    }
}
