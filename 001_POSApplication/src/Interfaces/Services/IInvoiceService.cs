/*
 * Declares invoice queries by all, by shift and by id. Sales and profit and loss reports take the
 * same SalesReportRequestDto. Creation and payment collection both return the invoice detail DTO.
 */
using POS.Shared.Dtos;

namespace POS.Application.Interfaces.Services;

public interface IInvoiceService
{
    Task<List<InvoiceListDto>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<List<InvoiceListDto>> GetByShiftAsync(int shiftId, CancellationToken cancellationToken = default);
    Task<InvoiceDetailDto?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<SalesReportDto> GetSalesReportAsync(SalesReportRequestDto request, CancellationToken cancellationToken = default);
    Task<ProfitLossReportDto> GetProfitLossReportAsync(SalesReportRequestDto request, CancellationToken cancellationToken = default);
    Task<InvoiceDetailDto> CreateAsync(CreateInvoiceDto request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the invoice id separately from the payment DTO.
    /// </summary>
    Task<InvoiceDetailDto> CollectPaymentAsync(int invoiceId, CollectInvoicePaymentDto request, CancellationToken cancellationToken = default);
}
