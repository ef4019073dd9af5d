/*
 * Declares data access for customers: listing all of them, a nullable lookup by id, and adding,
 * updating and removing a customer.
 */
using POS.Shared.Entities;

namespace POS.Application.Interfaces.Repositories;

public interface ICustomerRepository
{
    Task<List<Customer>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<Customer?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task AddAsync(Customer customer, CancellationToken cancellationToken = default);
    void Update(Customer customer);
    void Remove(Customer customer);
}
