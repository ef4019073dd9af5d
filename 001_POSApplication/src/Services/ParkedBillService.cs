/*
 * Keeps bills on hold at a point-of-sale outlet, letting them be listed, created, edited, recalled
 * and removed. Create and update both run ValidateRequestAsync (outlet, shift, customer, table)
 * and then ApplyRequestAsync, which overwrites the bill's fields and rebuilds its item lines from
 * the product repository. They then save through the unit of work and reload the stored bill for
 * the returned DTO. Recall and delete act only on bills whose status is "Open". They hand the
 * status change to repository calls that report whether this caller made the change, and a false
 * result is reported as the bill having been taken on another terminal. Outlet access is checked
 * against the current user context on every path.
 */
using POS.Application.Interfaces.Services;
using POS.Application.Interfaces.Repositories;
using POS.Shared.Dtos;
using POS.Shared.Entities;
using POS.Shared.Exceptions;

namespace POS.Application.Services
{
    public class ParkedBillService : IParkedBillService
    {
        /// <summary>
        /// Create sets ExpiresAt to the parking time plus these hours, and each update resets it to
        /// the update time plus these hours, so a bill updated at 10:00 UTC expires at 10:00 UTC
        /// the next day.
        /// </summary>
        private const int ParkedBillExpiryHours = 24;
        private readonly IParkedBillRepository _parkedBillRepository;
        private readonly IProductRepository _productRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly IShiftService _shiftService;
        private readonly ITableOrderRepository _tableOrderRepository;
        /// <summary>
        /// Supplies identity and tenant scope for the outlet access checks, and the user ids and
        /// names stamped into the held, recalled and removed fields.
        /// </summary>
        private readonly ICurrentUserContext _currentUser;
        /// <summary>
        /// Commits pending repository changes; only Create and Update call SaveChangesAsync, while
        /// Recall and Delete rely on the repository claim methods to record their change.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;

        public ParkedBillService(
            IParkedBillRepository parkedBillRepository,
            IProductRepository productRepository,
            ICustomerRepository customerRepository,
            IShiftService shiftService,
            ITableOrderRepository tableOrderRepository,
            ICurrentUserContext currentUser,
            IUnitOfWork unitOfWork)
        {
            _parkedBillRepository = parkedBillRepository;
            _productRepository = productRepository;
            _customerRepository = customerRepository;
            _shiftService = shiftService;
            _tableOrderRepository = tableOrderRepository;
            _currentUser = currentUser;
            _unitOfWork = unitOfWork;
        }

        public async Task<List<ParkedBillDto>> GetAllAsync(int outletId, CancellationToken cancellationToken = default)
        {
            // Throws before any query if the outlet is missing, inactive or outside the caller's
            // scope; the list is whatever the repository returns for the outlet, mapped through
            // ToDto.
            await ValidateOutletAsync(outletId, cancellationToken);
            var parkedBills = await _parkedBillRepository.GetAllAsync(outletId, cancellationToken);
            return parkedBills.Select(ToDto).ToList();
        }

        public async Task<ParkedBillDto> CreateAsync(UpsertParkedBillDto request, CancellationToken cancellationToken = default)
        {
            var outlet = await ValidateRequestAsync(request, cancellationToken);
            var tenantId = ResolveTenantId(outlet);

            // A blank token takes the next KOT number for this outlet and tenant; a supplied token
            // is trimmed, so "  A12 " is stored as "A12".
            var displayToken = string.IsNullOrWhiteSpace(request.Token)
                ? await _tableOrderRepository.GetNextKotNumberAsync(outlet.Id, tenantId, cancellationToken)
                : request.Token.Trim();
            // One timestamp feeds ParkedAt, UpdatedAt and ExpiresAt so they line up exactly;
            // ApplyRequestAsync uses ParkedAt as the StartedAt fallback, so it has to run after
            // this initializer.
            var now = DateTime.UtcNow;

            var parkedBill = new ParkedBill
            {
                Id = Guid.NewGuid(),
                ClientTenantId = tenantId,
                OutletId = outlet.Id,
                Status = "Open",
                Token = displayToken,
                HeldByUserId = _currentUser.UserId,
                HeldByStaffUserId = _currentUser.StaffUserId,
                HeldByName = ResolveCurrentUserName(),
                ExpiresAt = now.AddHours(ParkedBillExpiryHours),
                ParkedAt = now,
                UpdatedAt = now
            };

            // Runs before AddAsync, so an unknown product or variant throws before anything is
            // added or saved.
            await ApplyRequestAsync(parkedBill, request, cancellationToken);

            await _parkedBillRepository.AddAsync(parkedBill, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // The bill is reloaded after saving so ToDto sees whatever the repository loads with
            // it, such as the Customer and Product used for names and stock; a missing result
            // becomes a business rule error.
            var saved = await _parkedBillRepository.GetByIdAsync(parkedBill.Id, cancellationToken)
                ?? throw new BusinessRuleException("Parked bill was not saved correctly.");

            return ToDto(saved);
        }

        public async Task<ParkedBillDto> UpdateAsync(Guid id, UpsertParkedBillDto request, CancellationToken cancellationToken = default)
        {
            var parkedBill = await _parkedBillRepository.GetByIdAsync(id, cancellationToken)
                ?? throw new BusinessRuleException("Parked bill not found.");

            // Only open bills may be edited; a recalled bill with token 17 is rejected with "Bill
            // 17 is already recalled."
            if (parkedBill.Status != "Open")
            {
                throw new BusinessRuleException($"Bill {parkedBill.Token} is already {parkedBill.Status.ToLowerInvariant()}.");
            }

            // The request is validated against its own outlet first, and the bill must already
            // belong to that outlet, so a bill cannot be moved between outlets.
            var outlet = await ValidateRequestAsync(request, cancellationToken);
            if (parkedBill.OutletId != outlet.Id)
            {
                throw new BusinessRuleException("The parked bill outlet cannot be changed.");
            }

            // A blank token keeps the current one; a new value replaces it after trimming.
            parkedBill.Token = string.IsNullOrWhiteSpace(request.Token) ? parkedBill.Token : request.Token.Trim();
            parkedBill.UpdatedAt = DateTime.UtcNow;
            // Each edit renews the hold, giving another ParkedBillExpiryHours from the update
            // time.
            parkedBill.ExpiresAt = parkedBill.UpdatedAt.AddHours(ParkedBillExpiryHours);

            // Replaces the editable fields and all item lines; the held-by fields, ParkedAt and
            // Status stay as they were.
            await ApplyRequestAsync(parkedBill, request, cancellationToken);
            _parkedBillRepository.Update(parkedBill);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            var saved = await _parkedBillRepository.GetByIdAsync(parkedBill.Id, cancellationToken)
                ?? throw new BusinessRuleException("Parked bill was not updated correctly.");

            return ToDto(saved);
        }

        public async Task<ParkedBillDto> RecallAsync(Guid id, CancellationToken cancellationToken = default)
        {
            var parkedBill = await _parkedBillRepository.GetByIdAsync(id, cancellationToken)
                ?? throw new BusinessRuleException("Parked bill not found.");

            // This check is an early exit only; the conditional claim below settles the case where
            // two terminals pass it at once.
            if (parkedBill.Status != "Open")
            {
                throw new BusinessRuleException($"Bill {parkedBill.Token} is already {parkedBill.Status.ToLowerInvariant()}.");
            }

            await ValidateOutletAsync(parkedBill.OutletId, cancellationToken);
            var now = DateTime.UtcNow;
            // The repository records the recall with the same user, staff id, name and time, and
            // returns false when it could not claim the bill.
            var claimed = await _parkedBillRepository.TryClaimForRecallAsync(
                id,
                _currentUser.UserId,
                _currentUser.StaffUserId,
                ResolveCurrentUserName(),
                now,
                cancellationToken);
            if (!claimed)
            {
                throw new BusinessRuleException("This parked bill was already recalled or removed on another terminal.");
            }

            // The claimed values are copied onto the loaded entity so the returned DTO shows the
            // recalled state without another read; SaveChangesAsync is not called here.
            parkedBill.Status = "Recalled";
            parkedBill.RecalledByUserId = _currentUser.UserId;
            parkedBill.RecalledByStaffUserId = _currentUser.StaffUserId;
            parkedBill.RecalledByName = ResolveCurrentUserName();
            parkedBill.RecalledAt = now;
            parkedBill.UpdatedAt = now;

            return ToDto(parkedBill);
        }

        public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        {
            var parkedBill = await _parkedBillRepository.GetByIdAsync(id, cancellationToken)
                ?? throw new BusinessRuleException("Parked bill not found.");

            // Unlike Update and Recall, a bill that is no longer open is left alone without an
            // error, so deleting an already recalled or removed bill does nothing.
            if (parkedBill.Status != "Open")
            {
                return;
            }

            await ValidateOutletAsync(parkedBill.OutletId, cancellationToken);
            // A false result means the bill's state changed between the status check above and
            // this call.
            var claimed = await _parkedBillRepository.TryMarkRemovedAsync(
                id,
                _currentUser.UserId,
                _currentUser.StaffUserId,
                ResolveCurrentUserName(),
                DateTime.UtcNow,
                cancellationToken);
            if (!claimed)
            {
                throw new BusinessRuleException("This parked bill was already recalled or removed on another terminal.");
            }
        }

        private async Task<Outlet> ValidateRequestAsync(UpsertParkedBillDto request, CancellationToken cancellationToken)
        {
            // The cheap checks on the request come first, before any outlet, shift, customer or
            // table lookup.
            if (request.OutletId <= 0)
            {
                throw new BusinessRuleException("Outlet is required to park a bill.");
            }

            // Lines are counted as sent; ApplyRequestAsync later drops lines whose quantity is
            // zero or less.
            if (request.Items.Count == 0)
            {
                throw new BusinessRuleException("Add at least one item before parking the bill.");
            }

            var outlet = await ValidateOutletAsync(request.OutletId, cancellationToken);
            // The shift service is asked to require an open shift at the validated outlet; any
            // exception it raises stops the create or update.
            await _shiftService.RequireUsableOpenShiftAsync(outlet.Id, cancellationToken);

            // A null customer id skips the lookup; a given id must resolve.
            if (request.CustomerId.HasValue && await _customerRepository.GetByIdAsync(request.CustomerId.Value, cancellationToken) is null)
            {
                throw new BusinessRuleException("Selected customer was not found for your client account.");
            }

            // A blank table code skips the lookup; otherwise the trimmed code must match a table
            // of this outlet.
            if (!string.IsNullOrWhiteSpace(request.TableCode)
                && await _tableOrderRepository.GetTableByCodeAsync(request.TableCode.Trim(), outlet.Id, cancellationToken) is null)
            {
                throw new BusinessRuleException($"Table {request.TableCode.Trim()} was not found for this outlet.");
            }

            return outlet;
        }

        /// <summary>
        /// Blank text inputs get defaults here: customer name "Walk-in Customer", service mode
        /// "Dine In", and an empty table code and hold reason.
        /// </summary>
        private async Task ApplyRequestAsync(ParkedBill parkedBill, UpsertParkedBillDto request, CancellationToken cancellationToken)
        {
            // The four assignment inputs are combined by BillAssignmentDto.From, and its results
            // are copied as they come.
            var assignment = BillAssignmentDto.From(
                request.AssignedTo,
                request.AssignedRole,
                request.AssignedStaffUserId,
                request.AssignedStaffName);
            parkedBill.CustomerId = request.CustomerId;
            parkedBill.CustomerNameSnapshot = string.IsNullOrWhiteSpace(request.CustomerName) ? "Walk-in Customer" : request.CustomerName.Trim();
            parkedBill.ServiceMode = string.IsNullOrWhiteSpace(request.ServiceMode) ? "Dine In" : request.ServiceMode.Trim();
            parkedBill.TableCode = string.IsNullOrWhiteSpace(request.TableCode) ? string.Empty : request.TableCode.Trim();
            parkedBill.AssignedTo = assignment.AssignedTo;
            parkedBill.AssignedRole = assignment.AssignedRole;
            parkedBill.AssignedStaffUserId = assignment.AssignedStaffUserId;
            parkedBill.AssignedStaffName = assignment.AssignedStaffName;
            parkedBill.HoldReason = string.IsNullOrWhiteSpace(request.HoldReason) ? string.Empty : request.HoldReason.Trim();
            parkedBill.Discount = request.Discount;
            parkedBill.Tax = request.Tax;
            parkedBill.AmountPaid = request.AmountPaid;
            parkedBill.PaymentMethod = request.PaymentMethod;
            parkedBill.IsSalesReturn = request.IsSalesReturn;
            // A default StartedAt falls back to ParkedAt, so a new bill starts when it is parked
            // and an edited bill keeps its original parking time.
            parkedBill.StartedAt = request.StartedAt == default ? parkedBill.ParkedAt : request.StartedAt;

            // Items are cleared and rebuilt rather than merged, so the request must carry the full
            // item list each time.
            parkedBill.Items.Clear();
            foreach (var item in request.Items.Where(item => item.Quantity > 0))
            {
                // Each product is reloaded to confirm it exists, but the stored unit price comes
                // from the request, not from the product.
                var product = await _productRepository.GetByIdAsync(item.ProductId, cancellationToken)
                    ?? throw new BusinessRuleException($"Product {item.ProductId} not found.");

                // The variant has to be one of the loaded product's variants; an id not found
                // there is rejected rather than stored.
                var variant = item.ProductVariantId.HasValue
                    ? product.Variants.FirstOrDefault(variant => variant.Id == item.ProductVariantId.Value)
                    : null;
                if (item.ProductVariantId.HasValue && variant is null)
                {
                    throw new BusinessRuleException($"Variant {item.ProductVariantId} not found for {product.Name}.");
                }

                // A blank note is stored as "Regular", and a trimmed note otherwise.
                parkedBill.Items.Add(new ParkedBillItem
                {
                    ProductId = product.Id,
                    ProductVariantId = variant?.Id,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    Note = string.IsNullOrWhiteSpace(item.Note) ? "Regular" : item.Note.Trim()
                });
            }
        }

        /// <summary>
        /// The checks run in order: the outlet exists, it is active, and it is in the caller's
        /// scope; super admins skip the scope check.
        /// </summary>
        private async Task<Outlet> ValidateOutletAsync(int outletId, CancellationToken cancellationToken)
        {
            var outlet = await _parkedBillRepository.GetOutletAsync(outletId, cancellationToken)
                ?? throw new BusinessRuleException("Selected outlet was not found.");

            if (!outlet.IsActive)
            {
                throw new BusinessRuleException("Selected outlet is inactive.");
            }

            if (!_currentUser.IsSuperAdmin && !CanAccessOutlet(outlet))
            {
                throw new BusinessRuleException("Selected outlet does not belong to your client account.");
            }

            return outlet;
        }

        /// <summary>
        /// Users with a tenant match on ClientTenantId; users without one need the outlet in
        /// OutletIds, so OutletIds {3, 5} allows outlet 5 but not outlet 4.
        /// </summary>
        private bool CanAccessOutlet(Outlet outlet)
        {
            if (_currentUser.IsSuperAdmin)
            {
                return true;
            }

            return _currentUser.ClientTenantId.HasValue
                ? outlet.ClientTenantId == _currentUser.ClientTenantId
                : _currentUser.OutletIds.Contains(outlet.Id);
        }

        /// <summary>
        /// A super admin stamps the outlet's tenant; other users stamp their own, falling back to
        /// the outlet's when they have none, so a user with no tenant on an outlet of tenant 9
        /// gives 9.
        /// </summary>
        private int? ResolveTenantId(Outlet outlet)
        {
            return _currentUser.IsSuperAdmin ? outlet.ClientTenantId : _currentUser.ClientTenantId ?? outlet.ClientTenantId;
        }

        /// <summary>
        /// The customer's current name is preferred over the stored snapshot, and an item's product
        /// name is empty when no Product is loaded.
        /// </summary>
        private static ParkedBillDto ToDto(ParkedBill parkedBill)
        {
            return new ParkedBillDto
            {
                Id = parkedBill.Id,
                OutletId = parkedBill.OutletId,
                Token = parkedBill.Token,
                Status = parkedBill.Status,
                CustomerId = parkedBill.CustomerId,
                CustomerName = parkedBill.Customer?.Name ?? parkedBill.CustomerNameSnapshot,
                ServiceMode = parkedBill.ServiceMode,
                TableCode = parkedBill.TableCode,
                AssignedTo = parkedBill.AssignedTo,
                AssignedRole = parkedBill.AssignedRole,
                AssignedStaffUserId = parkedBill.AssignedStaffUserId,
                AssignedStaffName = parkedBill.AssignedStaffName,
                HoldReason = parkedBill.HoldReason,
                HeldByUserId = parkedBill.HeldByUserId,
                HeldByStaffUserId = parkedBill.HeldByStaffUserId,
                HeldByName = parkedBill.HeldByName,
                ExpiresAt = parkedBill.ExpiresAt,
                RecalledByUserId = parkedBill.RecalledByUserId,
                RecalledByStaffUserId = parkedBill.RecalledByStaffUserId,
                RecalledByName = parkedBill.RecalledByName,
                RecalledAt = parkedBill.RecalledAt,
                RemovedByUserId = parkedBill.RemovedByUserId,
                RemovedByStaffUserId = parkedBill.RemovedByStaffUserId,
                RemovedByName = parkedBill.RemovedByName,
                RemovedAt = parkedBill.RemovedAt,
                Discount = parkedBill.Discount,
                Tax = parkedBill.Tax,
                AmountPaid = parkedBill.AmountPaid,
                PaymentMethod = parkedBill.PaymentMethod,
                IsSalesReturn = parkedBill.IsSalesReturn,
                StartedAt = parkedBill.StartedAt,
                ParkedAt = parkedBill.ParkedAt,
                Items = parkedBill.Items.Select(item => new ParkedBillItemDto
                {
                    ProductId = item.ProductId,
                    ProductVariantId = item.ProductVariantId,
                    ProductName = item.Product?.Name ?? string.Empty,
                    VariantName = item.ProductVariant?.Name,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    TrackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true,
                    AvailableStock = AvailableStockFor(item),
                    Note = item.Note
                }).ToList()
            };
        }

        /// <summary>
        /// Stock tracking is decided by the variant, then the product, and defaults to true; an
        /// untracked item returns int.MaxValue.
        /// </summary>
        private static int AvailableStockFor(ParkedBillItem item)
        {
            var trackStock = item.ProductVariant?.TrackStock ?? item.Product?.TrackStock ?? true;
            if (!trackStock)
            {
                return int.MaxValue;
            }

            // Missing stock counts as 0, and this line's quantity is added on, so stock 5 with 2
            // held on this bill gives 7.
            var stockQuantity = item.ProductVariant?.StockQuantity ?? item.Product?.StockQuantity ?? 0;
            return stockQuantity + item.Quantity;
        }

        /// <summary>
        /// The display name is used when set; otherwise a role label is used: "Super Admin", then
        /// "Staff User" when StaffUserId is above 0 (null or 0 fail the pattern), else "Owner
        /// Admin".
        /// </summary>
        private string ResolveCurrentUserName()
        {
            if (!string.IsNullOrWhiteSpace(_currentUser.DisplayName))
            {
                return _currentUser.DisplayName;
            }

            return _currentUser.IsSuperAdmin
                ? "Super Admin"
                : _currentUser.StaffUserId is > 0 ? "Staff User" : "Owner Admin";
        }
    }
}
