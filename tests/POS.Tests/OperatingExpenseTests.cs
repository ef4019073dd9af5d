/*
 * Drives the operating-expense service on SQLite with outlets 1 and 11 for tenant 1 and outlet 5
 * for tenant 2. Tests save expenses through IOperatingExpenseService, then read them back as a
 * filtered, paged list with a summary, by id, or straight from PosDbContext. Between them they
 * cover soft deletion, input validation, tenant scoping, whole-id outlet filters and clamping of
 * page size and number.
 */
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;
using static POS.Tests.AdminTestKit;

namespace POS.Tests;

/// <summary>
/// The expense repository is EF LINQ, so it runs for real on SQLite.
/// </summary>
public sealed class OperatingExpenseTests : IDisposable
{
    private readonly PosFixture _fixture = new();

    /// <summary>
    /// Outlet ids 1 and 11 are chosen so that a filter on 1 that matched 11 as well would show up
    /// in the tests.
    /// </summary>
    public OperatingExpenseTests() => _fixture.Seed(
        new Outlet { Id = 1, Code = "IND", Name = "Indiranagar", ClientTenantId = 1, IsActive = true },
        new Outlet { Id = 11, Code = "KOR", Name = "Koramangala", ClientTenantId = 1, IsActive = true },
        new Outlet { Id = 5, Code = "MYS", Name = "Mysuru", ClientTenantId = 2, IsActive = true });

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public async Task Expenses_are_saved_listed_with_their_summary_and_deleted()
    {
        using var scope = _fixture.CreateScope(Owner(1, 1, 11));
        var expenses = scope.Get<IOperatingExpenseService>();
        var rent = await expenses.SaveAsync(new() { Category = " Rent ", Description = "June rent", Amount = 25000, OutletId = 1, ExpenseDate = new(2025, 6, 1) });
        var power = await expenses.SaveAsync(new() { Category = "Utilities", Description = "Power", Amount = 1800.125m, TaxAmount = 324, OutletIds = [11, 1, 11], ExpenseDate = new(2025, 6, 5, 18, 30, 0) });

        // Power is dated 18:30 on 5 June and is still listed, so ToDate covers the whole of that
        // day.
        var list = await expenses.GetAsync(new() { FromDate = new(2025, 6, 1), ToDate = new(2025, 6, 5) });
        // Newest expense date comes first.
        Assert.Equal([power.Id, rent.Id], list.Expenses.Select(expense => expense.Id));
        // The 1800.125 amount counts as 1800.12, so 25000 + 1800.12 = 26800.12, and adding 324 tax
        // gives a total of 27124.12.
        Assert.Equal((2, 26800.12m, 324m, 27124.12m), (list.Summary.Count, list.Summary.Amount, list.Summary.TaxAmount, list.Summary.TotalAmount));
        Assert.Equal(["Rent", "Utilities"], list.Summary.Categories.Select(category => category.Category));
        Assert.Equal("Indiranagar, Koramangala", (await expenses.GetByIdAsync(power.Id))!.OutletName);

        // Deletion is soft: the row drops out of GetByIdAsync and GetAsync, but stays in the table
        // with IsDeleted set, as the next lines check.
        await expenses.DeleteAsync(rent.Id);
        Assert.Null(await expenses.GetByIdAsync(rent.Id));
        Assert.Equal([power.Id], (await expenses.GetAsync(new())).Expenses.Select(expense => expense.Id));
        Assert.True(scope.Get<PosDbContext>().OperatingExpenses.Single(expense => expense.Id == rent.Id).IsDeleted);

        // "Party" is not one of the accepted categories.
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => expenses.SaveAsync(new() { Category = "Party", Description = "Team dinner", Amount = 900 }));
        Assert.Equal("Selected expense category is not supported.", error.Message);
    }

    /// <summary>
    /// Each row breaks exactly one rule. The last row's tax of -1 is only reached because the
    /// category, description and amount are all valid.
    /// </summary>
    [Theory]
    [InlineData("", "Fuel", 10, 0, "Select an expense category.")]
    [InlineData("Transport", " ", 10, 0, "Enter a short expense description.")]
    [InlineData("Transport", "Fuel", 0, 0, "Expense amount must be greater than zero.")]
    [InlineData("Transport", "Fuel", 10, -1, "Expense tax cannot be negative.")]
    public async Task An_expense_needs_a_category_description_amount_and_no_negative_tax(string category, string description, int amount, int tax, string message)
    {
        using var scope = _fixture.CreateScope(Owner(1));
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => scope.Get<IOperatingExpenseService>()
            .SaveAsync(new() { Category = category, Description = description, Amount = amount, TaxAmount = tax }));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task Expenses_stay_within_the_callers_tenant_and_an_outlet_filter_matches_whole_ids()
    {
        // Tenant 2 saves at its own outlet 5 in a separate scope, which is disposed before tenant
        // 1's scope opens.
        using (var other = _fixture.CreateScope(Owner(2, 5)))
            await other.Get<IOperatingExpenseService>().SaveAsync(new() { Category = "Rent", Description = "Mysuru rent", Amount = 9000, OutletId = 5 });

        using var scope = _fixture.CreateScope(Owner(1, 1, 11));
        var expenses = scope.Get<IOperatingExpenseService>();
        var atEleven = await expenses.SaveAsync(new() { Category = "Cleaning", Description = "Deep clean", Amount = 700, OutletId = 11 });
        // An expense with no outlet is business-wide.
        var businessWide = await expenses.SaveAsync(new() { Category = "Internet", Description = "Broadband", Amount = 1200 });

        Assert.Equal("Business-wide", businessWide.OutletName);
        // The filter on outlet 1 returns the business-wide expense but not the one at outlet 11,
        // so ids are compared whole.
        Assert.Equal([businessWide.Id], (await expenses.GetAsync(new() { OutletId = 1 })).Expenses.Select(expense => expense.Id));
        // Outlet 11 gives 2: its own expense plus the business-wide one.
        Assert.Equal(2, (await expenses.GetAsync(new() { OutletId = 11 })).TotalCount);
        // Tenant 2's Mysuru rent is not counted among tenant 1's expenses.
        Assert.Equal(2, (await expenses.GetAsync(new())).TotalCount);
        // An edit that adds tenant 2's outlet 5 is refused.
        var error = await Assert.ThrowsAsync<BusinessRuleException>(() => expenses.SaveAsync(new() { Id = atEleven.Id, Category = "Cleaning", Description = "Deep clean", Amount = 700, OutletIds = [11, 5] }));
        Assert.Equal("One of the selected outlets does not belong to your client account.", error.Message);
    }

    [Fact]
    public async Task Paging_clamps_the_size_and_the_page_while_the_summary_covers_every_match()
    {
        using var scope = _fixture.CreateScope(Owner(1));
        var expenses = scope.Get<IOperatingExpenseService>();
        // Seven expenses of 100 each, dated 1 to 7 July.
        for (var day = 1; day <= 7; day++)
            await expenses.SaveAsync(new() { Category = "Staff Meal", Description = $"Lunch {day}", Amount = 100, ExpenseDate = new(2025, 7, day) });

        // The requested size of 2 comes back as 5, and page 9 of ceil(7 / 5) = 2 pages clamps to
        // page 2. Newest first, that page holds only July 2 and July 1.
        var page = await expenses.GetAsync(new() { PageSize = 2, PageNumber = 9 });

        Assert.Equal((5, 2, 2, 7), (page.PageSize, page.PageNumber, page.TotalPages, page.TotalCount));
        Assert.Equal(["Lunch 2", "Lunch 1"], page.Expenses.Select(expense => expense.Description));
        // The summary covers all seven matches, 7 × 100 = 700, not just the page shown.
        Assert.Equal(700m, page.Summary.Amount);
    }
}
