/*
 * Reads and stages changes to customer rows through the EF Core context, limiting reads to the
 * current user's client tenant. GetAllAsync and GetByIdAsync both start from ScopedCustomers and
 * load each customer's invoices. AddAsync, Update and Remove only mark entities in the context;
 * none of them saves.
 */
using Microsoft.EntityFrameworkCore;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;
using POS.Shared.Entities;

namespace POS.Infrastructure.Repositories
{
    public class CustomerRepository : ICustomerRepository
    {
        private readonly PosDbContext _dbContext;
        private readonly ICurrentUserContext _currentUser;

        public CustomerRepository(PosDbContext dbContext, ICurrentUserContext currentUser)
        {
            _dbContext = dbContext;
            _currentUser = currentUser;
        }

        /// <summary>
        /// Returns every customer when the user is a super admin or has no ClientTenantId;
        /// otherwise only the rows whose ClientTenantId matches. For example, a non-admin user with
        /// tenant 7 sees only tenant 7's customers, and GetByIdAsync returns null for another
        /// tenant's id.
        /// </summary>
        private IQueryable<Customer> ScopedCustomers()
        {
            return _currentUser.IsSuperAdmin || !_currentUser.ClientTenantId.HasValue
                ? _dbContext.Customers
                : _dbContext.Customers.Where(x => x.ClientTenantId == _currentUser.ClientTenantId.Value);
        }

        public Task<List<Customer>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            return ScopedCustomers()
                .Include(x => x.Invoices)
                .OrderBy(x => x.Name)
                .ToListAsync(cancellationToken);
        }

        public Task<Customer?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            return ScopedCustomers()
                .Include(x => x.Invoices)
                .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        }

        /// <summary>
        /// No tenant filter applies here; the customer is added with whatever ClientTenantId it
        /// already carries.
        /// </summary>
        public Task AddAsync(Customer customer, CancellationToken cancellationToken = default)
        {
            return _dbContext.Customers.AddAsync(customer, cancellationToken).AsTask();
        }

        public void Update(Customer customer)
        {
            _dbContext.Customers.Update(customer);
        }

        public void Remove(Customer customer)
        {
            _dbContext.Customers.Remove(customer);
        }
    }
}
