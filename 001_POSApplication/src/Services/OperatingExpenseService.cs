/*
 * Lists, fetches, saves and soft-deletes operating expenses, tying each one to zero, one or
 * several outlets. GetAsync takes the whole filtered set from the repository, pages it in memory
 * and builds a summary over the full set. SaveAsync validates the request, then loads or creates
 * the entity. It resolves and tenant-checks the outlets, copies the trimmed and rounded fields,
 * adds or updates, commits through the unit of work, and maps the result. Outlet membership is
 * stored as a comma-wrapped id list plus a single OutletId, and ToDto reads it back through
 * ParseOutletIds.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class OperatingExpenseService : IOperatingExpenseService
{
    /// <summary>
    /// Lookup is case-insensitive, so "rent" passes validation, but the stored Category keeps the
    /// caller's casing because NormalizeCategory only trims.
    /// </summary>
    private static readonly HashSet<string> AllowedCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "Rent",
        "Salary",
        "Packaging",
        "Commission",
        "Delivery Commission",
        "Marketplace Commission",
        "Wastage",
        "Utilities",
        "Maintenance",
        "Marketing",
        "Transport",
        "Cleaning",
        "Internet",
        "Staff Meal",
        "Bank Charges",
        "Other"
    };

    private readonly IOperatingExpenseRepository _repository;
    private readonly ICurrentUserContext _currentUser;
    private readonly IUnitOfWork _unitOfWork;

    public OperatingExpenseService(
        IOperatingExpenseRepository repository,
        ICurrentUserContext currentUser,
        IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _currentUser = currentUser;
        _unitOfWork = unitOfWork;
    }

    public async Task<OperatingExpenseListResultDto> GetAsync(OperatingExpenseFilterDto filter, CancellationToken cancellationToken = default)
    {
        var expenses = await _repository.GetAsync(filter, cancellationToken);
        var outlets = await _repository.GetOutletsAsync(cancellationToken);
        var outletLookup = outlets.ToDictionary(outlet => outlet.Id, outlet => outlet.Name);
        // A non-positive size becomes 10, then the value is clamped to 5..5000; for example, 3
        // becomes 5 and 9000 becomes 5000.
        var pageSize = Math.Clamp(filter.PageSize <= 0 ? 10 : filter.PageSize, 5, 5000);
        var totalCount = expenses.Count;
        // At least one page even when nothing matches; for example, 23 expenses at size 10 give
        // ceil(2.3) = 3 pages.
        var totalPages = Math.Max(1, (int)Math.Ceiling(totalCount / (decimal)pageSize));
        // A page past the end is pulled back to the last page, so a request for page 7 of 3
        // returns page 3.
        var pageNumber = Math.Clamp(filter.PageNumber <= 0 ? 1 : filter.PageNumber, 1, totalPages);

        return new OperatingExpenseListResultDto
        {
            Expenses = expenses
                .Skip((pageNumber - 1) * pageSize)
                .Take(pageSize)
                .Select(expense => ToDto(expense, outletLookup))
                .ToList(),
            Summary = BuildSummary(expenses),
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalPages = totalPages
        };
    }

    public async Task<OperatingExpenseDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var expense = await _repository.GetByIdAsync(id, cancellationToken);
        if (expense is null)
        {
            return null;
        }

        // The outlet list is read only after the expense is found, so a missing id costs one
        // query.
        var outlets = await _repository.GetOutletsAsync(cancellationToken);
        return ToDto(expense, outlets.ToDictionary(outlet => outlet.Id, outlet => outlet.Name));
    }

    public async Task<OperatingExpenseDto> SaveAsync(OperatingExpenseUpsertDto request, CancellationToken cancellationToken = default)
    {
        Validate(request);

        // A single timestamp keeps CreatedAt and UpdatedAt equal on a new record.
        var now = DateTime.UtcNow;
        OperatingExpense expense;
        // A positive Id means edit; an unknown Id throws instead of creating a new row.
        if (request.Id > 0)
        {
            expense = await _repository.GetByIdAsync(request.Id, cancellationToken)
                      ?? throw new BusinessRuleException("Operating expense was not found.");
        }
        else
        {
            // The tenant may be null here for users without one; the first selected outlet then
            // supplies it.
            expense = new OperatingExpense
            {
                ClientTenantId = _currentUser.ClientTenantId,
                CreatedAt = now
            };
        }

        // Merges the list with the single OutletId, dropping non-positive and duplicate ids, and
        // sorts them; OutletIds [5,2,5] with OutletId 2 give [2,5].
        var requestedOutletIds = request.OutletIds
            .Concat(request.OutletId is > 0 ? [request.OutletId.Value] : Array.Empty<int>())
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();

        if (requestedOutletIds.Count > 0)
        {
            foreach (var outletId in requestedOutletIds)
            {
                var outlet = await _repository.GetOutletAsync(outletId, cancellationToken)
                             ?? throw new BusinessRuleException("One of the selected outlets was not found.");

                // Super admins and users without a tenant skip the ownership check and may pick
                // any outlet.
                if (!_currentUser.IsSuperAdmin && _currentUser.ClientTenantId.HasValue && outlet.ClientTenantId != _currentUser.ClientTenantId)
                {
                    throw new BusinessRuleException("One of the selected outlets does not belong to your client account.");
                }

                // Only the first outlet fills a missing tenant; later outlets never overwrite it.
                if (expense.ClientTenantId is null)
                {
                    expense.ClientTenantId = outlet.ClientTenantId;
                }
            }

            // OutletId is set only for exactly one outlet; with several, only the CSV holds them.
            expense.OutletId = requestedOutletIds.Count == 1 ? requestedOutletIds[0] : null;
            expense.OutletIdsCsv = ToOutletCsv(requestedOutletIds);
        }
        else
        {
            // With no outlets the expense is business-wide and both outlet fields are cleared,
            // which also wipes outlets on an edit.
            expense.OutletId = null;
            expense.OutletIdsCsv = string.Empty;
        }
        // An unset date falls back to the current UTC time.
        expense.ExpenseDate = request.ExpenseDate == default ? DateTime.UtcNow : request.ExpenseDate;
        expense.Category = NormalizeCategory(request.Category);
        expense.Description = request.Description.Trim();
        expense.VendorName = request.VendorName.Trim();
        expense.PaymentMethod = string.IsNullOrWhiteSpace(request.PaymentMethod) ? "Cash" : request.PaymentMethod.Trim();
        // decimal.Round uses banker's rounding by default, so 10.125 becomes 10.12 and 10.135
        // becomes 10.14.
        expense.Amount = decimal.Round(request.Amount, 2);
        expense.TaxAmount = decimal.Round(request.TaxAmount, 2);
        expense.ReferenceNumber = request.ReferenceNumber.Trim();
        expense.Notes = request.Notes.Trim();
        expense.IsRecurring = request.IsRecurring;
        expense.UpdatedAt = now;

        // An Id of 0 marks an entity not yet persisted, so it is added rather than updated.
        if (expense.Id == 0)
        {
            await _repository.AddAsync(expense, cancellationToken);
        }
        else
        {
            _repository.Update(expense);
        }

        // The commit runs before the outlet lookup, so the returned DTO reflects the saved entity.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var outlets = await _repository.GetOutletsAsync(cancellationToken);
        return ToDto(expense, outlets.ToDictionary(outlet => outlet.Id, outlet => outlet.Name));
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        // The delete is soft: the row stays and is only flagged, with its UpdatedAt refreshed.
        var expense = await _repository.GetByIdAsync(id, cancellationToken)
                      ?? throw new BusinessRuleException("Operating expense was not found.");

        expense.IsDeleted = true;
        expense.UpdatedAt = DateTime.UtcNow;
        _repository.Update(expense);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Runs before any repository call, and the first failing rule decides which message the caller
    /// sees.
    /// </summary>
    private static void Validate(OperatingExpenseUpsertDto request)
    {
        if (string.IsNullOrWhiteSpace(request.Category))
        {
            throw new BusinessRuleException("Select an expense category.");
        }

        // The category is trimmed before the whitelist check, so " Rent " is accepted.
        var normalizedCategory = NormalizeCategory(request.Category);
        if (!AllowedCategories.Contains(normalizedCategory))
        {
            throw new BusinessRuleException("Selected expense category is not supported.");
        }

        if (string.IsNullOrWhiteSpace(request.Description))
        {
            throw new BusinessRuleException("Enter a short expense description.");
        }

        // Zero is rejected for the amount, while zero tax is allowed.
        if (request.Amount <= 0)
        {
            throw new BusinessRuleException("Expense amount must be greater than zero.");
        }

        if (request.TaxAmount < 0)
        {
            throw new BusinessRuleException("Expense tax cannot be negative.");
        }
    }

    private static string NormalizeCategory(string category)
    {
        return category.Trim();
    }

    /// <summary>
    /// Totals include tax per row. Categories are grouped by exact stored text and sorted by
    /// TotalAmount descending, so a Rent 100+10 group ranks above a Salary 90+5 group.
    /// </summary>
    private static OperatingExpenseSummaryDto BuildSummary(IReadOnlyCollection<OperatingExpense> expenses)
    {
        var totalAmount = expenses.Sum(x => x.Amount);
        var totalTax = expenses.Sum(x => x.TaxAmount);
        var categories = expenses
            .GroupBy(x => x.Category)
            .Select(group => new OperatingExpenseCategorySummaryDto
            {
                Category = group.Key,
                Amount = group.Sum(x => x.Amount),
                TaxAmount = group.Sum(x => x.TaxAmount),
                TotalAmount = group.Sum(x => x.Amount + x.TaxAmount),
                Count = group.Count()
            })
            .OrderByDescending(x => x.TotalAmount)
            .ToList();

        return new OperatingExpenseSummaryDto
        {
            Amount = totalAmount,
            TaxAmount = totalTax,
            TotalAmount = expenses.Sum(x => x.Amount + x.TaxAmount),
            Count = expenses.Count,
            Categories = categories
        };
    }

    private static OperatingExpenseDto ToDto(OperatingExpense expense, IReadOnlyDictionary<int, string> outletLookup)
    {
        // Ids missing from the lookup yield empty names that are filtered out, so deleted or
        // foreign outlets silently vanish from OutletName.
        var outletIds = ParseOutletIds(expense);
        var outletNames = outletIds
            .Select(id => outletLookup.TryGetValue(id, out var name) ? name : string.Empty)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();

        return new OperatingExpenseDto
        {
            Id = expense.Id,
            OutletId = expense.OutletId,
            OutletIds = outletIds,
            OutletName = outletNames.Count > 0 ? string.Join(", ", outletNames) : expense.Outlet?.Name ?? "Business-wide",
            ExpenseDate = expense.ExpenseDate,
            Category = expense.Category,
            Description = expense.Description,
            VendorName = expense.VendorName,
            PaymentMethod = expense.PaymentMethod,
            Amount = expense.Amount,
            TaxAmount = expense.TaxAmount,
            ReferenceNumber = expense.ReferenceNumber,
            Notes = expense.Notes,
            IsRecurring = expense.IsRecurring
        };
    }

    /// <summary>
    /// Reads the stored CSV, ignoring blanks and unparsable or non-positive entries; ",2,5," gives
    /// [2,5].
    /// </summary>
    private static List<int> ParseOutletIds(OperatingExpense expense)
    {
        var parsed = (expense.OutletIdsCsv ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => int.TryParse(value, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();

        // When the CSV yields nothing, a positive single OutletId is used instead.
        if (parsed.Count == 0 && expense.OutletId.HasValue && expense.OutletId.Value > 0)
        {
            parsed.Add(expense.OutletId.Value);
        }

        return parsed;
    }

    private static string ToOutletCsv(IEnumerable<int> outletIds)
    {
        var ordered = outletIds
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToList();

        // Each id is wrapped in commas on both sides, so [2,5] becomes ",2,5,"; the empty entries
        // this creates are dropped by ParseOutletIds.
        return ordered.Count == 0
            ? string.Empty
            : "," + string.Join(',', ordered) + ",";
    }
}
