using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Repositories;

public partial class OwnerAdminRepository : IOwnerAdminRepository
{
    private readonly PosDbContext _context;
    private readonly ICurrentUserContext _currentUser;

    public OwnerAdminRepository(PosDbContext context, ICurrentUserContext currentUser)
    {
        _context = context;
        _currentUser = currentUser;
    }

    // The partial files name the context and the caller in several ways; these join them.
    private PosDbContext dbContext => _context;
    private ICurrentUserContext currentUserService => _currentUser;
}
