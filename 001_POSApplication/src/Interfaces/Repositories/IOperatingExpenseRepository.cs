/*
 * Declares data access for operating expenses: a filtered listing, a lookup by id, and add and
 * update. It also offers single and full outlet lookups. No removal method is declared.
 */
using POS.Shared.Dtos;
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface IOperatingExpenseRepository
{
    Task<List<OperatingExpense>> GetAsync(OperatingExpenseFilterDto filter, CancellationToken cancellationToken = default);
    Task<OperatingExpense?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<Outlet?> GetOutletAsync(int id, CancellationToken cancellationToken = default);
    Task<List<Outlet>> GetOutletsAsync(CancellationToken cancellationToken = default);
    Task AddAsync(OperatingExpense expense, CancellationToken cancellationToken = default);
    void Update(OperatingExpense expense);
}
