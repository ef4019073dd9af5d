/*
 * Drives the owner-admin service for outlets, locations, dining tables and menus. The repository
 * members that run stored procedures are swapped, through AddCallerDouble, for lambdas over this
 * class's in-memory lists and the static States and Cities. Each lambda sees the calling user, so
 * tenant filtering follows the caller. The service still validates input and permissions before
 * any lambda runs. Refused asserts the expected message, and tests that end by checking a list is
 * still empty show that a refused call stored nothing. One test builds a plain fixture and keeps
 * the real repository, because that path reads outlets through EF.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Infrastructure.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using static POS.Tests.AdminTestKit;

namespace POS.Tests;

/// <summary>
/// Outlets, locations, dining tables and menus.
/// </summary>
public sealed class OutletSetupTests : IDisposable
{
    /// <summary>
    /// These lists are shared by the replaced repository members for the life of one test instance;
    /// _assignments is keyed by menu id.
    /// </summary>
    private readonly List<OutletDto> _outlets = new();
    private readonly List<AdminDiningTableDto> _tables = new();
    private readonly List<AdminMenuDto> _menus = new();
    private readonly Dictionary<int, MenuAssignmentsDto> _assignments = new();
    private readonly PosFixture _fixture;
    /// <summary>
    /// One counter hands out ids for outlets, tables and menus alike, so no two items in a test
    /// share an id.
    /// </summary>
    private int _nextId;

    public OutletSetupTests()
    {
        // These members run usp_OwnerAdmin_* and usp_Admin_* procedures, which SQLite cannot run;
        // RegenerateCaptainSyncCodeAsync reads its outlet back through usp_OwnerAdmin_GetOutlets.
        // The lists above stand in for the procedures' tables.
        _fixture = new PosFixture(services => services.AddCallerDouble<IOwnerAdminRepository, OwnerAdminRepository>((repository, caller) => repository
            .Replace("SaveOutletAsync", args => Done(SaveOutlet((OutletUpsertDto)args[0]!)))
            .Replace("GetOutletsAsync", _ => Done(_outlets.Where(outlet => caller.IsSuperAdmin || outlet.ClientTenantId == caller.ClientTenantId).ToList()))
            .Replace("RegenerateCaptainSyncCodeAsync", args => Done(Regenerate((int)args[0]!, caller)))
            .Replace("GetCountriesAsync", _ => Done(new List<LocationCountryDto> { new() { Code = "IN", Name = "India" }, new() { Code = "AE", Name = "United Arab Emirates" } }))
            .Replace("GetStatesAsync", args => Done(States.Where(state => state.CountryCode == ((string)args[0]!).Trim().ToUpperInvariant()).ToList()))
            .Replace("GetCitiesAsync", args => Done(Cities.Where(city => city.StateCode == ((string)args[0]!).Trim().ToUpperInvariant()).ToList()))
            .Replace("SaveTableAsync", args => Done(AddTables((DiningTableUpsertDto)args[0]!)))
            .Replace("GetTablesAsync", args => Done(_tables.Where(table => table.OutletId == (int)args[0]!).ToList()))
            .Replace("DeleteTableAsync", args => Task.FromResult(_tables.RemoveAll(table => table.Id == (int)args[0]!)))
            .Replace("SaveMenuAsync", args => Done(AddMenu((MenuUpsertDto)args[0]!)))
            .Replace("GetMenusAsync", args => Done(_menus.Where(menu => menu.OutletId == (int)args[0]!).ToList()))
            .Replace("DeleteMenuAsync", args => Task.FromResult(_menus.RemoveAll(menu => menu.Id == (int)args[0]!)))
            .Replace("SaveMenuAssignmentsAsync", args => Done(_assignments[((MenuAssignmentUpsertDto)args[0]!).MenuId] = Assign((MenuAssignmentUpsertDto)args[0]!)))
            .Replace("GetMenuAssignmentsAsync", args => Done(_assignments.GetValueOrDefault((int)args[0]!) ?? new MenuAssignmentsDto { MenuId = (int)args[0]! }))));
    }

    /// <summary>
    /// Two states in IN and one in AE, so a country lookup has to filter.
    /// </summary>
    private static readonly LocationStateDto[] States =
    [
        new() { CountryCode = "IN", Code = "KA", Name = "Karnataka" }, new() { CountryCode = "IN", Code = "MH", Name = "Maharashtra" },
        new() { CountryCode = "AE", Code = "DU", Name = "Dubai" }
    ];

    /// <summary>
    /// Cities are matched by state code only, so KA yields Bengaluru and Mysuru.
    /// </summary>
    private static readonly LocationCityDto[] Cities = [new() { StateCode = "KA", Name = "Bengaluru" }, new() { StateCode = "KA", Name = "Mysuru" }, new() { StateCode = "MH", Name = "Pune" }];

    public void Dispose() => _fixture.Dispose();

    private OutletDto SaveOutlet(OutletUpsertDto request)
    {
        var outlet = new OutletDto
        {
            Id = ++_nextId, ClientTenantId = request.ClientTenantId, Code = request.Code.Trim(), Name = request.Name.Trim(), Country = request.Country,
            State = request.State, City = request.City, IsActive = request.IsActive, CaptainSyncCode = $"CAP-{Guid.NewGuid():N}"[..12].ToUpperInvariant()
        };
        _outlets.Add(outlet);
        return outlet;
    }

    private OutletDto? Regenerate(int outletId, ICurrentUserContext caller)
    {
        // An outlet of another tenant is not found, so null comes back and no code changes.
        var outlet = _outlets.SingleOrDefault(item => item.Id == outletId && (caller.IsSuperAdmin || item.ClientTenantId == caller.ClientTenantId));
        if (outlet is not null)
            outlet.CaptainSyncCode = $"CAP-{Guid.NewGuid():N}"[..12].ToUpperInvariant();
        return outlet;
    }

    /// <summary>
    /// A new entry makes TableCount tables coded Section-1, Section-2, ... and returns the first.
    /// </summary>
    private AdminDiningTableDto AddTables(DiningTableUpsertDto request)
    {
        // A TableCount of 3 with section " Patio " gives Patio-1, Patio-2 and Patio-3, each with
        // its own id.
        var tables = Enumerable.Range(1, request.TableCount).Select(number => new AdminDiningTableDto
        {
            Id = ++_nextId, OutletId = request.OutletId, Section = request.Section.Trim(), Code = $"{request.Section.Trim()}-{number}", IsActive = request.IsActive, Status = "Available"
        }).ToList();
        _tables.AddRange(tables);
        // Only the first table is returned, so a caller deleting it removes section-1 only.
        return tables[0];
    }

    private AdminMenuDto AddMenu(MenuUpsertDto request)
    {
        var menu = new AdminMenuDto
        {
            Id = ++_nextId, OutletId = request.OutletId, Name = request.Name.Trim(), ServiceMode = request.ServiceMode.Trim(), ActiveStartTime = request.ActiveStartTime,
            ActiveEndTime = request.ActiveEndTime, Priority = request.Priority, IsActive = request.IsActive
        };
        _menus.Add(menu);
        return menu;
    }

    /// <summary>
    /// Repeated category or product ids are dropped, so each is assigned once.
    /// </summary>
    private static MenuAssignmentsDto Assign(MenuAssignmentUpsertDto request) => new()
    {
        MenuId = request.MenuId,
        Categories = request.CategoryIds.Distinct().Select(id => new MenuCategoryAssignmentDto { CategoryId = id, IsActive = true }).ToList(),
        Products = request.ProductIds.Distinct().Select(id => new MenuProductAssignmentDto { ProductId = id, IsAvailable = true }).ToList()
    };

    /// <summary>
    /// Every outlet is placed in India and Karnataka, with Bengaluru as the default city.
    /// </summary>
    private static OutletUpsertDto Outlet(string code, string name, string city = "Bengaluru")
        => new() { Code = code, Name = name, Country = "India", State = "Karnataka", City = city, IsActive = true };

    [Fact]
    public async Task Outlets_are_saved_for_the_owners_tenant_listed_and_given_a_new_captain_sync_code()
    {
        using var scope = _fixture.CreateScope(Owner(7));
        var admin = scope.Get<IOwnerAdminService>();
        var first = await admin.SaveOutletAsync(Outlet("BLR1", "Indiranagar"));
        var foreign = Outlet("BLR2", "Koramangala");
        foreign.ClientTenantId = 99;
        await admin.SaveOutletAsync(foreign);
        var oldCode = first.CaptainSyncCode;

        // The outlet sent with tenant 99 is still stored under the owner's tenant 7.
        Assert.Equal([("BLR1", 7), ("BLR2", 7)], (await admin.GetOutletsAsync()).Select(outlet => (outlet.Code, outlet.ClientTenantId ?? 0)));
        // Regeneration keeps the outlet's id and replaces only its code.
        var renewed = await admin.RegenerateCaptainSyncCodeAsync(first.Id);
        Assert.Equal(first.Id, renewed.Id);
        Assert.NotEqual(oldCode, renewed.CaptainSyncCode);
        Assert.StartsWith("CAP-", renewed.CaptainSyncCode);

        // A blank city is refused before the repository is called.
        await Refused(() => admin.SaveOutletAsync(Outlet("BLR3", "Whitefield", city: " ")), "Choose a city for this outlet.");
    }

    [Theory]
    [InlineData("SuperAdmin", "Choose a client before saving the outlet.")]
    [InlineData("NoTenant", "Your login is not linked to a tenant.")]
    [InlineData("Cashier", "You do not have permission to manage outlets.")]
    public async Task Only_a_permitted_caller_with_a_tenant_saves_an_outlet(string caller, string message)
    {
        // Three callers that must be refused: a super admin with no client chosen, an owner with
        // no tenant, and staff holding only pos.billing.
        var user = caller switch { "SuperAdmin" => SuperAdmin(), "NoTenant" => Owner(null), _ => Staff(7, "pos.billing") };
        using var scope = _fixture.CreateScope(user);
        await Refused(() => scope.Get<IOwnerAdminService>().SaveOutletAsync(Outlet("BLR1", "Indiranagar")), message);
        // No outlet was stored, so each refusal happened in the service.
        Assert.Empty(_outlets);
    }

    [Fact]
    public async Task A_new_sync_code_is_issued_only_for_a_chosen_outlet_of_the_callers_tenant()
    {
        // No double here: the real repository finds the outlet with EF before any procedure runs.
        using var fixture = new PosFixture();
        // The only outlet belongs to tenant 2, while the caller owns tenant 1.
        fixture.Seed(new Outlet { Id = 8, Code = "MYS", Name = "Mysuru", ClientTenantId = 2, CaptainSyncCode = "CAP-0000AAAA", IsActive = true });
        using var scope = fixture.CreateScope(Owner(1));
        var admin = scope.Get<IOwnerAdminService>();

        // The other tenant's outlet gives null, and its stored code is left as it was.
        Assert.Null(await admin.RegenerateCaptainSyncCodeAsync(8));
        Assert.Equal("CAP-0000AAAA", scope.Get<PosDbContext>().Outlets.Single().CaptainSyncCode);
        // An outlet id of 0 is refused before any lookup.
        await Refused(() => admin.RegenerateCaptainSyncCodeAsync(0), "Choose an outlet before regenerating the captain sync code.");
    }

    [Fact]
    public async Task Locations_are_walked_from_country_to_state_to_city()
    {
        using var scope = _fixture.CreateScope(Owner(7));
        var admin = scope.Get<IOwnerAdminService>();

        var india = (await admin.GetCountriesAsync()).First(country => country.Name == "India");
        // A state code taken from one lookup feeds the next, from country to state to city.
        var karnataka = (await admin.GetStatesAsync(india.Code)).First();
        // " in " is trimmed and upper-cased, so it matches both IN states.
        Assert.Equal(["Karnataka", "Maharashtra"], (await admin.GetStatesAsync(" in ")).Select(state => state.Name));
        Assert.Equal(["Bengaluru", "Mysuru"], (await admin.GetCitiesAsync(karnataka.Code)).Select(city => city.Name));

        // Blank or empty codes are refused in the service.
        await Refused(() => admin.GetStatesAsync(" "), "Country is required.");
        await Refused(() => admin.GetCitiesAsync(""), "State is required.");
    }

    [Fact]
    public async Task Dining_tables_are_made_per_area_listed_by_outlet_and_deleted()
    {
        using var scope = _fixture.CreateScope(Owner(7));
        var admin = scope.Get<IOwnerAdminService>();
        await admin.SaveTableAsync(new() { OutletId = 1, Section = " Patio ", TableCount = 3, IsActive = true });
        var hall = await admin.SaveTableAsync(new() { OutletId = 1, Section = "Hall", TableCount = 2, IsActive = true });
        await admin.SaveTableAsync(new() { OutletId = 2, Section = "Roof", TableCount = 1, IsActive = true });

        // hall is Hall-1, the first table returned, so Hall-2 remains.
        await admin.DeleteTableAsync(hall.Id);

        // The Roof table at outlet 2 is not listed for outlet 1.
        Assert.Equal(["Patio-1", "Patio-2", "Patio-3", "Hall-2"], (await admin.GetTablesAsync(1)).Select(table => table.Code));
        // "Banquet-Hall-East" is 17 characters, one over the limit.
        await Refused(() => admin.SaveTableAsync(new() { OutletId = 1, Section = "Banquet-Hall-East", TableCount = 4 }),
            "Area name must be 16 characters or fewer so table codes can be generated.");
    }

    [Fact]
    public async Task Menus_are_saved_with_their_assignments_listed_and_deleted()
    {
        using var scope = _fixture.CreateScope(Owner(7));
        var admin = scope.Get<IOwnerAdminService>();
        var breakfast = await admin.SaveMenuAsync(new() { OutletId = 1, Name = "Breakfast", ServiceMode = "Dine In", ActiveStartTime = "07:00", ActiveEndTime = "11:30", Priority = 1, IsActive = true });
        var allDay = await admin.SaveMenuAsync(new() { OutletId = 1, Name = "All day", ServiceMode = "Takeaway", Priority = 2, IsActive = true });

        // The assignments sent are returned as saved.
        var assigned = await admin.SaveMenuAssignmentsAsync(new() { MenuId = breakfast.Id, CategoryIds = [3, 4], ProductIds = [10, 11, 12] });
        await admin.DeleteMenuAsync(allDay.Id);

        Assert.Equal([3, 4], assigned.Categories.Select(item => item.CategoryId));
        Assert.Equal([10, 11, 12], (await admin.GetMenuAssignmentsAsync(breakfast.Id)).Products.Select(item => item.ProductId));
        // Only Breakfast is left at outlet 1 once All day is deleted.
        Assert.Equal(["Breakfast"], (await admin.GetMenusAsync(1)).Select(menu => menu.Name));
        // "7pm" is not HH:mm.
        await Refused(() => admin.SaveMenuAsync(new() { OutletId = 1, Name = "Dinner", ServiceMode = "Dine In", ActiveStartTime = "7pm", Priority = 1 }),
            "Enter a valid menu start time in HH:mm format.");
    }

    [Fact]
    public async Task Table_and_menu_input_is_checked_before_it_is_stored()
    {
        using var scope = _fixture.CreateScope(Owner(7));
        var admin = scope.Get<IOwnerAdminService>();

        // A TableCount of 0 fails the required-field check.
        await Refused(() => admin.SaveTableAsync(new() { OutletId = 1, Section = "Patio", TableCount = 0 }), "Outlet, area, and table count are required.");
        await Refused(() => admin.DeleteTableAsync(0), "Table is required.");
        // "23:75" has a minute value of 75, so it is not a valid time.
        await Refused(() => admin.SaveMenuAsync(new() { OutletId = 1, Name = "Dinner", ServiceMode = "Dine In", ActiveEndTime = "23:75", Priority = 1 }),
            "Enter a valid menu end time in HH:mm format.");
        // Priorities start at 1.
        await Refused(() => admin.SaveMenuAsync(new() { OutletId = 1, Name = "Dinner", ServiceMode = "Dine In", Priority = 0 }), "Menu priority must be 1 or greater.");
        await Refused(() => admin.SaveMenuAssignmentsAsync(new() { MenuId = 0, ProductIds = [10] }), "Menu is required.");
        // Permission to manage tables does not include managing menus.
        using var cashier = _fixture.CreateScope(Staff(7, "masters.tables.manage"));
        await Refused(() => cashier.Get<IOwnerAdminService>().SaveMenuAsync(new() { OutletId = 1, Name = "Dinner", ServiceMode = "Dine In", Priority = 1 }),
            "You do not have permission to manage menus.");
        // Every refusal happened before a table or menu was stored.
        Assert.Empty(_tables);
        Assert.Empty(_menus);
    }
}
