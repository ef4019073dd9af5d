/*
 * Adds a Country column to outlets and client tenants, creates and seeds country, state and city
 * lookup tables, and installs stored procedures that read those lookups and read or upsert outlets
 * and clients. Up runs its SQL in a fixed order. The columns come first, then the tables from
 * country down to city, then the seed data in that same order, then the procedures. Each schema
 * step is guarded by an existence check and each seed is a MERGE, so running Up again over a
 * database that already has these objects adds nothing twice. Down removes only the lookup read
 * procedures.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

#nullable disable

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The Migration id fixes where this step falls among the other migrations for PosDbContext.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260505123000_AddLocationMastersAndCountrySelectors")]
public class AddLocationMastersAndCountrySelectors : Migration
{
    /// <summary>
    /// Schema steps come before seeding, and seeding follows parent-to-child order, because each
    /// child table's foreign key needs its parent rows to exist.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // COL_LENGTH returns NULL when the column is absent, so the ALTER runs only once. Because
        // the column is added as NOT NULL with a default constraint, existing rows are filled with
        // N'India' as it is added.
        migrationBuilder.Sql("IF COL_LENGTH('dbo.Outlets', 'Country') IS NULL\n    ALTER TABLE dbo.Outlets ADD Country nvarchar(80) NOT NULL CONSTRAINT DF_Outlets_Country DEFAULT N'India';");
        // This UPDATE is a separate Sql call from the ALTER, so the column already exists when it
        // is compiled. It also backfills rows where Country is NULL or empty; for example, Country
        // = N'' becomes N'India'.
        migrationBuilder.Sql("IF COL_LENGTH('dbo.Outlets', 'Country') IS NOT NULL\n    UPDATE dbo.Outlets SET Country = N'India' WHERE ISNULL(Country, N'') = N'';");
        // This does the same guarded add for client tenants, with its own named default
        // constraint.
        migrationBuilder.Sql("IF COL_LENGTH('dbo.ClientTenants', 'Country') IS NULL\n    ALTER TABLE dbo.ClientTenants ADD Country nvarchar(80) NOT NULL CONSTRAINT DF_ClientTenants_Country DEFAULT N'India';");
        // This backfills blank or NULL tenant countries to N'India', just as the outlet step above
        // does.
        migrationBuilder.Sql("IF COL_LENGTH('dbo.ClientTenants', 'Country') IS NOT NULL\n    UPDATE dbo.ClientTenants SET Country = N'India' WHERE ISNULL(Country, N'') = N'';");

        // Each table is created only when OBJECT_ID finds no user table of that name. Countries
        // must be created before states, and states before cities, because of the foreign keys.
        // The unique index on (StateCode, Name) is what lets the city MERGE below match rows by
        // that pair. The state index on (CountryCode, Name) matches the filter and sort used by
        // usp_Admin_GetStates.
        migrationBuilder.Sql(@"IF OBJECT_ID('dbo.LocationCountries', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.LocationCountries
    (
        Code nvarchar(10) NOT NULL CONSTRAINT PK_LocationCountries PRIMARY KEY,
        Name nvarchar(120) NOT NULL,
        IsActive bit NOT NULL CONSTRAINT DF_LocationCountries_IsActive DEFAULT 1
    );
END

IF OBJECT_ID('dbo.LocationStates', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.LocationStates
    (
        Code nvarchar(20) NOT NULL CONSTRAINT PK_LocationStates PRIMARY KEY,
        CountryCode nvarchar(10) NOT NULL,
        Name nvarchar(120) NOT NULL,
        IsActive bit NOT NULL CONSTRAINT DF_LocationStates_IsActive DEFAULT 1,
        CONSTRAINT FK_LocationStates_Country FOREIGN KEY (CountryCode) REFERENCES dbo.LocationCountries(Code)
    );

    CREATE INDEX IX_LocationStates_CountryCode_Name ON dbo.LocationStates(CountryCode, Name);
END

IF OBJECT_ID('dbo.LocationCities', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.LocationCities
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_LocationCities PRIMARY KEY,
        StateCode nvarchar(20) NOT NULL,
        Name nvarchar(120) NOT NULL,
        IsActive bit NOT NULL CONSTRAINT DF_LocationCities_IsActive DEFAULT 1,
        CONSTRAINT FK_LocationCities_State FOREIGN KEY (StateCode) REFERENCES dbo.LocationStates(Code)
    );

    CREATE UNIQUE INDEX UX_LocationCities_StateCode_Name ON dbo.LocationCities(StateCode, Name);
END");

        // MERGE works as an upsert keyed on Code. A rerun overwrites Name and sets IsActive back
        // to 1 rather than inserting a duplicate key.
        migrationBuilder.Sql(@"MERGE dbo.LocationCountries AS target
USING (VALUES
    (N'IN', N'India', 1)
) AS source(Code, Name, IsActive)
ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET Name = source.Name, IsActive = source.IsActive
WHEN NOT MATCHED THEN INSERT (Code, Name, IsActive) VALUES (source.Code, source.Name, source.IsActive);");

        // States are matched on Code. A matched row has its CountryCode, Name and IsActive
        // overwritten, so a state deactivated by hand is reactivated on a rerun. Every CountryCode
        // here must already exist in LocationCountries for the foreign key to accept it.
        migrationBuilder.Sql(@"MERGE dbo.LocationStates AS target
USING (VALUES
    (N'IN-AN', N'IN', N'Andaman and Nicobar Islands', 1),
    (N'IN-AP', N'IN', N'Andhra Pradesh', 1),
    (N'IN-AR', N'IN', N'Arunachal Pradesh', 1),
    (N'IN-AS', N'IN', N'Assam', 1),
    (N'IN-BR', N'IN', N'Bihar', 1),
    (N'IN-CH', N'IN', N'Chandigarh', 1),
    (N'IN-CT', N'IN', N'Chhattisgarh', 1),
    (N'IN-DH', N'IN', N'Dadra and Nagar Haveli and Daman and Diu', 1),
    (N'IN-DL', N'IN', N'Delhi', 1),
    (N'IN-GA', N'IN', N'Goa', 1),
    (N'IN-GJ', N'IN', N'Gujarat', 1),
    (N'IN-HR', N'IN', N'Haryana', 1),
    (N'IN-HP', N'IN', N'Himachal Pradesh', 1),
    (N'IN-JK', N'IN', N'Jammu and Kashmir', 1),
    (N'IN-JH', N'IN', N'Jharkhand', 1),
    (N'IN-KA', N'IN', N'Karnataka', 1),
    (N'IN-KL', N'IN', N'Kerala', 1),
    (N'IN-LA', N'IN', N'Ladakh', 1),
    (N'IN-LD', N'IN', N'Lakshadweep', 1),
    (N'IN-MP', N'IN', N'Madhya Pradesh', 1),
    (N'IN-MH', N'IN', N'Maharashtra', 1),
    (N'IN-MN', N'IN', N'Manipur', 1),
    (N'IN-ML', N'IN', N'Meghalaya', 1),
    (N'IN-MZ', N'IN', N'Mizoram', 1),
    (N'IN-NL', N'IN', N'Nagaland', 1),
    (N'IN-OR', N'IN', N'Odisha', 1),
    (N'IN-PY', N'IN', N'Puducherry', 1),
    (N'IN-PB', N'IN', N'Punjab', 1),
    (N'IN-RJ', N'IN', N'Rajasthan', 1),
    (N'IN-SK', N'IN', N'Sikkim', 1),
    (N'IN-TN', N'IN', N'Tamil Nadu', 1),
    (N'IN-TS', N'IN', N'Telangana', 1),
    (N'IN-TR', N'IN', N'Tripura', 1),
    (N'IN-UP', N'IN', N'Uttar Pradesh', 1),
    (N'IN-UT', N'IN', N'Uttarakhand', 1),
    (N'IN-WB', N'IN', N'West Bengal', 1)
) AS source(Code, CountryCode, Name, IsActive)
ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET CountryCode = source.CountryCode, Name = source.Name, IsActive = source.IsActive
WHEN NOT MATCHED THEN INSERT (Code, CountryCode, Name, IsActive) VALUES (source.Code, source.CountryCode, source.Name, source.IsActive);");

        // Cities have an identity Id, so they are matched on the (StateCode, Name) pair, and a
        // match can only refresh IsActive. Renaming a city here would insert a new row and leave
        // the old one in place. N'New Delhi' and N'Delhi' under N'IN-DL' are two separate rows
        // because their names differ.
        migrationBuilder.Sql(@"MERGE dbo.LocationCities AS target
USING (VALUES
    (N'IN-AN', N'Port Blair', 1),
    (N'IN-AP', N'Visakhapatnam', 1),
    (N'IN-AP', N'Vijayawada', 1),
    (N'IN-AR', N'Itanagar', 1),
    (N'IN-AS', N'Guwahati', 1),
    (N'IN-BR', N'Patna', 1),
    (N'IN-CH', N'Chandigarh', 1),
    (N'IN-CT', N'Raipur', 1),
    (N'IN-DH', N'Daman', 1),
    (N'IN-DL', N'New Delhi', 1),
    (N'IN-DL', N'Delhi', 1),
    (N'IN-GA', N'Panaji', 1),
    (N'IN-GA', N'Margao', 1),
    (N'IN-GJ', N'Ahmedabad', 1),
    (N'IN-GJ', N'Surat', 1),
    (N'IN-GJ', N'Vadodara', 1),
    (N'IN-GJ', N'Rajkot', 1),
    (N'IN-HR', N'Gurugram', 1),
    (N'IN-HR', N'Faridabad', 1),
    (N'IN-HP', N'Shimla', 1),
    (N'IN-JK', N'Srinagar', 1),
    (N'IN-JH', N'Ranchi', 1),
    (N'IN-KA', N'Bengaluru', 1),
    (N'IN-KA', N'Mysuru', 1),
    (N'IN-KA', N'Mangaluru', 1),
    (N'IN-KL', N'Kochi', 1),
    (N'IN-KL', N'Thiruvananthapuram', 1),
    (N'IN-LA', N'Leh', 1),
    (N'IN-LD', N'Kavaratti', 1),
    (N'IN-MP', N'Bhopal', 1),
    (N'IN-MP', N'Indore', 1),
    (N'IN-MH', N'Mumbai', 1),
    (N'IN-MH', N'Pune', 1),
    (N'IN-MH', N'Nagpur', 1),
    (N'IN-MH', N'Nashik', 1),
    (N'IN-MN', N'Imphal', 1),
    (N'IN-ML', N'Shillong', 1),
    (N'IN-MZ', N'Aizawl', 1),
    (N'IN-NL', N'Kohima', 1),
    (N'IN-OR', N'Bhubaneswar', 1),
    (N'IN-OR', N'Cuttack', 1),
    (N'IN-PY', N'Puducherry', 1),
    (N'IN-PB', N'Ludhiana', 1),
    (N'IN-PB', N'Amritsar', 1),
    (N'IN-RJ', N'Jaipur', 1),
    (N'IN-RJ', N'Jodhpur', 1),
    (N'IN-SK', N'Gangtok', 1),
    (N'IN-TN', N'Chennai', 1),
    (N'IN-TN', N'Coimbatore', 1),
    (N'IN-TN', N'Madurai', 1),
    (N'IN-TS', N'Hyderabad', 1),
    (N'IN-TS', N'Warangal', 1),
    (N'IN-TR', N'Agartala', 1),
    (N'IN-UP', N'Lucknow', 1),
    (N'IN-UP', N'Noida', 1),
    (N'IN-UP', N'Kanpur', 1),
    (N'IN-UT', N'Dehradun', 1),
    (N'IN-WB', N'Kolkata', 1),
    (N'IN-WB', N'Siliguri', 1)
) AS source(StateCode, Name, IsActive)
ON target.StateCode = source.StateCode AND target.Name = source.Name
WHEN MATCHED THEN UPDATE SET IsActive = source.IsActive
WHEN NOT MATCHED THEN INSERT (StateCode, Name, IsActive) VALUES (source.StateCode, source.Name, source.IsActive);");

        // This returns the active countries sorted by Name. The transaction wrapper, with
        // XACT_ABORT ON, means any error rolls the transaction back in CATCH and is rethrown to
        // the caller unchanged.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_Admin_GetCountries
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;
        SELECT Code, Name
        FROM dbo.LocationCountries
        WHERE IsActive = 1
        ORDER BY Name;
        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // The parameter is trimmed and upper-cased before it is compared, so N' in ' matches
        // N'IN'. A NULL parameter makes the comparison unknown, so it returns no rows rather than
        // all states.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_Admin_GetStates
    @CountryCode nvarchar(10)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;
        SELECT CountryCode, Code, Name
        FROM dbo.LocationStates
        WHERE IsActive = 1
          AND CountryCode = UPPER(LTRIM(RTRIM(@CountryCode)))
        ORDER BY Name;
        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // This normalises @StateCode the same way as GetStates. The result has no city Id, so
        // callers identify a city only by its StateCode and Name.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_Admin_GetCities
    @StateCode nvarchar(20)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;
        SELECT StateCode, Name
        FROM dbo.LocationCities
        WHERE IsActive = 1
          AND StateCode = UPPER(LTRIM(RTRIM(@StateCode)))
        ORDER BY Name;
        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // When @ClientTenantId is NULL, the WHERE clause passes every outlet. Otherwise only that
        // tenant's outlets are returned. The LEFT JOIN keeps outlets that have no dining tables,
        // and COUNT(dt.Id) ignores the NULLs it produces, so those outlets show a TableCount of 0.
        // Every non-aggregated column in the select must also appear in GROUP BY.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT o.Id, o.Code, o.Name, ISNULL(o.Country, N'India') AS Country, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State,
               o.DefaultCashFloat, o.IsActive, COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE @ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId
        GROUP BY o.Id, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // An @Id of 0 inserts a new outlet and takes its new Id from SCOPE_IDENTITY(). Any other
        // @Id updates the outlet, but only when it belongs to @ClientTenantId, or any outlet when
        // that is NULL. COALESCE keeps the stored tenant when @ClientTenantId is NULL. If no row
        // is updated, error 51010 is raised, the CATCH rolls back, and the error is rethrown. A
        // NULL Country becomes N'India' after trimming, while an all-blank value becomes N''. The
        // final SELECT returns the same shape as usp_OwnerAdmin_GetOutlets for the saved row.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(140),
    @Country nvarchar(80),
    @City nvarchar(80),
    @State nvarchar(80),
    @DefaultCashFloat decimal(18,2) = 0,
    @IsActive bit,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @CleanCountry nvarchar(80) = LTRIM(RTRIM(ISNULL(@Country, N'India')));
        DECLARE @CleanCity nvarchar(80) = LTRIM(RTRIM(ISNULL(@City, N'')));
        DECLARE @CleanState nvarchar(80) = LTRIM(RTRIM(ISNULL(@State, N'')));

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Outlets (Code, Name, Country, City, State, DefaultCashFloat, IsActive, ClientTenantId, CreatedAt, UpdatedAt)
            VALUES (@Code, @Name, @CleanCountry, @CleanCity, @CleanState, ISNULL(@DefaultCashFloat, 0), @IsActive, @ClientTenantId, SYSUTCDATETIME(), SYSUTCDATETIME());
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE dbo.Outlets
            SET Code = @Code,
                Name = @Name,
                Country = @CleanCountry,
                City = @CleanCity,
                State = @CleanState,
                DefaultCashFloat = ISNULL(@DefaultCashFloat, 0),
                IsActive = @IsActive,
                ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId),
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51010, 'Outlet was not found for this client.', 1;
        END

        SELECT o.Id, o.Code, o.Name, ISNULL(o.Country, N'India') AS Country, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State,
               o.DefaultCashFloat, o.IsActive, COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE o.Id = @Id
        GROUP BY o.Id, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // This lists every client, active or not, sorted by Name. The LEFT JOIN keeps clients with
        // no owner account, and their owner name fields come back as empty strings.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_GetClients
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT c.Id,
               c.Code,
               c.Name,
               c.ContactName,
               c.ContactPhone,
               c.ContactEmail,
               ISNULL(c.Country, N'India') AS Country,
               c.City,
               c.State,
               c.IsActive,
               c.OwnerAuthUserId,
               ISNULL(au.UserName, '') AS OwnerUserName,
               ISNULL(au.DisplayName, '') AS OwnerDisplayName,
               c.CreatedAt
        FROM dbo.ClientTenants c
        LEFT JOIN dbo.AuthUsers au ON au.Id = c.OwnerAuthUserId
        ORDER BY c.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");

        // The code is trimmed and upper-cased, and its uniqueness is checked against every other
        // Id; on an insert @ClientId is 0, so any existing matching code is rejected with 51021.
        // The owner username is lower-cased and matched against LOWER(UserName), and an existing
        // account is refused with 51022 if another client links it, if it is not OWNER, or if it
        // is tied to another tenant. If no account is found, a new OWNER login is created, and a
        // blank or whitespace-only password raises 51001. If one is found, it is updated, and a
        // blank password keeps the stored hash. The earlier owner is deactivated before
        // OwnerAuthUserId is changed, because that step finds the old owner through the
        // still-unchanged link. For example, if client 5 is linked to user 12 and the username
        // resolves to user 30, user 12 gets IsActive = 0 and the client is then linked to 30; if
        // the same user is given again, the Id <> filter leaves it active. The result SELECT runs
        // after COMMIT.
        migrationBuilder.Sql(@"CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_UpsertClient
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(120),
    @ContactName nvarchar(120),
    @ContactPhone nvarchar(20),
    @ContactEmail nvarchar(120),
    @Country nvarchar(80),
    @City nvarchar(80),
    @State nvarchar(80),
    @IsActive bit,
    @OwnerUserName nvarchar(80),
    @OwnerDisplayName nvarchar(120),
    @OwnerPassword nvarchar(120) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @ClientId int = @Id;
        DECLARE @OwnerAuthUserId int = NULL;
        DECLARE @CleanCode nvarchar(30) = UPPER(LTRIM(RTRIM(@Code)));
        DECLARE @CleanOwnerUserName nvarchar(80) = LOWER(LTRIM(RTRIM(@OwnerUserName)));
        DECLARE @CleanOwnerPassword nvarchar(120) = NULLIF(LTRIM(RTRIM(ISNULL(@OwnerPassword, ''))), '');
        DECLARE @CleanCountry nvarchar(80) = LTRIM(RTRIM(ISNULL(@Country, N'India')));
        DECLARE @CleanCity nvarchar(80) = LTRIM(RTRIM(ISNULL(@City, N'')));
        DECLARE @CleanState nvarchar(80) = LTRIM(RTRIM(ISNULL(@State, N'')));

        IF EXISTS (SELECT 1 FROM dbo.ClientTenants WHERE Code = @CleanCode AND Id <> @ClientId)
            THROW 51021, 'This client code already exists. Open the existing client from the list to edit it, or choose a new code.', 1;

        SELECT @OwnerAuthUserId = Id
        FROM dbo.AuthUsers
        WHERE LOWER(UserName) = @CleanOwnerUserName;

        IF @OwnerAuthUserId IS NOT NULL
           AND EXISTS (
               SELECT 1
               FROM dbo.ClientTenants
               WHERE OwnerAuthUserId = @OwnerAuthUserId
                 AND Id <> @ClientId)
        BEGIN
            THROW 51022, 'This Owner Admin username is already linked to another client. Use a different username or edit that client instead.', 1;
        END

        IF @OwnerAuthUserId IS NOT NULL
           AND EXISTS (
               SELECT 1
               FROM dbo.AuthUsers
               WHERE Id = @OwnerAuthUserId
                 AND (ISNULL(RoleCode, '') <> 'OWNER'
                      OR (ClientTenantId IS NOT NULL AND ClientTenantId <> @ClientId)))
        BEGIN
            THROW 51022, 'This username belongs to an existing account that cannot be used as this client''s Owner Admin. Use a different username.', 1;
        END

        IF @ClientId = 0
        BEGIN
            INSERT INTO dbo.ClientTenants (Code, Name, ContactName, ContactPhone, ContactEmail, Country, City, State, IsActive)
            VALUES (@CleanCode,
                    LTRIM(RTRIM(@Name)),
                    LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                    LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                    LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                    @CleanCountry,
                    @CleanCity,
                    @CleanState,
                    @IsActive);
            SET @ClientId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.ClientTenants
            SET Code = @CleanCode,
                Name = LTRIM(RTRIM(@Name)),
                ContactName = LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                ContactPhone = LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                ContactEmail = LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                Country = @CleanCountry,
                City = @CleanCity,
                State = @CleanState,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @ClientId;
        END

        IF @OwnerAuthUserId IS NULL
        BEGIN
            IF @CleanOwnerPassword IS NULL
            BEGIN
                THROW 51001, 'Owner Admin password is required for a new owner login.', 1;
            END

            INSERT INTO dbo.AuthUsers (UserName, DisplayName, PasswordHash, RoleCode, RoleName, UserType, IsActive, ClientTenantId)
            VALUES (@CleanOwnerUserName,
                    LTRIM(RTRIM(@OwnerDisplayName)),
                    HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)),
                    'OWNER',
                    'Owner Admin',
                    'OwnerAdmin',
                    @IsActive,
                    @ClientId);
            SET @OwnerAuthUserId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.AuthUsers
            SET DisplayName = LTRIM(RTRIM(@OwnerDisplayName)),
                PasswordHash = CASE WHEN @CleanOwnerPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)) END,
                RoleCode = 'OWNER',
                RoleName = 'Owner Admin',
                UserType = 'OwnerAdmin',
                IsActive = @IsActive,
                ClientTenantId = @ClientId,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @OwnerAuthUserId;
        END

        UPDATE dbo.AuthUsers
        SET IsActive = 0,
            UpdatedAt = SYSUTCDATETIME()
        WHERE Id IN (SELECT OwnerAuthUserId FROM dbo.ClientTenants WHERE Id = @ClientId AND OwnerAuthUserId IS NOT NULL)
          AND Id <> @OwnerAuthUserId;

        UPDATE dbo.ClientTenants
        SET OwnerAuthUserId = @OwnerAuthUserId,
            UpdatedAt = SYSUTCDATETIME()
        WHERE Id = @ClientId;

        COMMIT TRANSACTION;

        SELECT c.Id,
               c.Code,
               c.Name,
               c.ContactName,
               c.ContactPhone,
               c.ContactEmail,
               ISNULL(c.Country, N'India') AS Country,
               c.City,
               c.State,
               c.IsActive,
               c.OwnerAuthUserId,
               ISNULL(au.UserName, '') AS OwnerUserName,
               ISNULL(au.DisplayName, '') AS OwnerDisplayName,
               c.CreatedAt
        FROM dbo.ClientTenants c
        LEFT JOIN dbo.AuthUsers au ON au.Id = c.OwnerAuthUserId
        WHERE c.Id = @ClientId;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END");
    }

    /// <summary>
    /// This drops only the three location read procedures. The added columns, lookup tables, seeded
    /// rows and the outlet and client procedures written by CREATE OR ALTER stay in place.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // DROP PROCEDURE IF EXISTS makes each drop a no-op when the procedure is already gone, so
        // Down can run against a partly applied state.
        migrationBuilder.Sql("DROP PROCEDURE IF EXISTS dbo.usp_Admin_GetCities;\nDROP PROCEDURE IF EXISTS dbo.usp_Admin_GetStates;\nDROP PROCEDURE IF EXISTS dbo.usp_Admin_GetCountries;");
    }
}
