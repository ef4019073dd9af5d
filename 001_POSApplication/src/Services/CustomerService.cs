/*
 * Reads, creates, updates and deletes customers. SaveAsync normalises the incoming DTO, validates
 * the name and GSTIN, and fixes the tenant from the current user. It then either adds a new
 * customer or loads the existing one, copies the fields across, and commits once through the unit
 * of work.
 */
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services;

public class CustomerService : ICustomerService
{
    private readonly ICustomerRepository _repository;
    private readonly ICurrentUserContext _currentUser;
    private readonly IUnitOfWork _unitOfWork;

    public CustomerService(
        ICustomerRepository repository,
        ICurrentUserContext currentUser,
        IUnitOfWork unitOfWork)
    {
        _repository = repository;
        _currentUser = currentUser;
        _unitOfWork = unitOfWork;
    }

    public async Task<List<CustomerDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var customers = await _repository.GetAllAsync(cancellationToken);
        return customers.Select(x => x.ToDto()).ToList();
    }

    public async Task<CustomerDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        var customer = await _repository.GetByIdAsync(id, cancellationToken);
        return customer?.ToDto();
    }

    public async Task<CustomerDto> SaveAsync(CustomerUpsertDto request, CancellationToken cancellationToken = default)
    {
        // These trims write back into the request object, so the caller sees the normalised
        // values. A null name becomes empty so that the required check below catches it.
        request.Name = request.Name?.Trim() ?? string.Empty;
        request.Gstin = request.Gstin?.Trim().ToUpperInvariant();
        request.LegalName = request.LegalName?.Trim();
        request.PlaceOfSupply = request.PlaceOfSupply?.Trim();

        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new BusinessRuleException("Customer name is required.");
        }

        // Length is checked after trimming and upper-casing. A whitespace-only GSTIN trims to
        // empty, skips the check and is stored as an empty string.
        if (!string.IsNullOrWhiteSpace(request.Gstin) && request.Gstin!.Length != 15)
        {
            throw new BusinessRuleException("Customer GSTIN must be 15 characters.");
        }

        // Super admins save with no tenant, while any other user must carry one. A customer
        // created by a super admin therefore has a null ClientTenantId.
        var tenantId = _currentUser.IsSuperAdmin ? null : _currentUser.ClientTenantId;
        if (!_currentUser.IsSuperAdmin && tenantId is null)
        {
            throw new BusinessRuleException(
                "This login is not fully linked to a client yet. Ask Super Admin to finish client onboarding or sign in again.");
        }

        Customer customer;

        if (request.Id == 0)
        {
            customer = new Customer
            {
                ClientTenantId = tenantId,
                CreatedAt = DateTime.UtcNow
            };

            await _repository.AddAsync(customer, cancellationToken);
        }
        else
        {
            // An existing customer is loaded by id alone, and its tenant is not compared with the
            // caller's.
            customer = await _repository.GetByIdAsync(request.Id, cancellationToken)
                       ?? throw new BusinessRuleException("Customer not found.");
        }

        customer.Name = request.Name;
        // Keeps an existing tenant, so only a customer with none yet takes the caller's tenant.
        customer.ClientTenantId ??= tenantId;
        customer.PhoneNumber = request.PhoneNumber?.Trim();
        customer.Email = request.Email?.Trim();
        customer.Address = request.Address?.Trim();
        customer.Gstin = request.Gstin;
        customer.LegalName = request.LegalName;
        customer.PlaceOfSupply = request.PlaceOfSupply;
        // Only the date part of the birthday and anniversary is kept, dropping any time of day.
        customer.DateOfBirth = request.DateOfBirth?.Date;
        customer.AnniversaryDate = request.AnniversaryDate?.Date;
        customer.IsActive = request.IsActive;

        // A new customer was already handed to AddAsync, so Update is called only for loaded ones.
        if (request.Id != 0)
        {
            _repository.Update(customer);
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return customer.ToDto();
    }

    public async Task DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        var customer = await _repository.GetByIdAsync(id, cancellationToken)
                       ?? throw new BusinessRuleException("Customer not found.");

        _repository.Remove(customer);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
