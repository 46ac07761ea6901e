/*
 * Lets the borrower of an active loan buy the loaned rolling stock item. The handler loads the
 * domain Loan and checks that the caller is its member, that the organization's policy allows
 * purchases and that the loan is active. It charges the payment service before changing any data.
 * It then finds or creates the EquipmentLoan that shares the loan's Id, records a LoanPurchase
 * with the payment transaction id, sets both loan records to Purchased with the same return date,
 * and notes the purchase on the rolling stock before one save. A failed check or payment returns a
 * failure Result and saves nothing.
 */
namespace NorraTia.Application.Commands.Loans
{
    using Microsoft.EntityFrameworkCore;
    using NorraTia.Application.Common;
    using NorraTia.Application.Interfaces;
    using NorraTia.Domain.Entities;
    using NorraTia.Domain.Enums;
    using NorraTia.SharedKernel;

    /// <summary>
    /// PurchasePrice is both charged and stored exactly as given.
    /// </summary>
    public class PurchaseLoanedItemCommand : ICommand<Result<Guid>>
    {
        public Guid LoanId { get; set; }
        public decimal PurchasePrice { get; set; }
        public string? Notes { get; set; }
    }

    public class PurchaseLoanedItemCommandHandler : ICommandHandler<PurchaseLoanedItemCommand, Result<Guid>>
    {
        private readonly IApplicationDbContext _context;
        private readonly ICurrentUserService _currentUser;
        private readonly IPaymentService _paymentService;

        public PurchaseLoanedItemCommandHandler(
            IApplicationDbContext context,
            ICurrentUserService currentUser,
            IPaymentService paymentService)
        {
            _context = context;
            _currentUser = currentUser;
            _paymentService = paymentService;
        }

        public async Task<Result<Guid>> HandleAsync(PurchaseLoanedItemCommand request, CancellationToken cancellationToken = default)
        {
            var loanEntity = await _context.Loans
                .Include(l => l.RollingStock)
                .Include(l => l.Organization)
                .FirstOrDefaultAsync(l => l.Id == request.LoanId, cancellationToken);

            if (loanEntity == null)
            {
                return Result<Guid>.Failure("Loan not found");
            }

            // This is a string comparison, so MemberId must match the text from the current user's
            // id ToString exactly, including case and format.
            if (_currentUser.UserId.ToString() != loanEntity.MemberId)
            {
                return Result<Guid>.Failure("Only the borrower can purchase the loaned item");
            }

            var policy = await _context.LoanPolicies
                .FirstOrDefaultAsync(p => p.OrganizationId == loanEntity.OrganizationId, cancellationToken);

            // Comparing with true treats a missing policy and a null flag the same as a disabled
            // option.
            if (policy?.AllowPurchaseOption != true)
            {
                return Result<Guid>.Failure("Purchase option is not enabled for this organization");
            }

            if (loanEntity.Status != LoanStatus.Active)
            {
                return Result<Guid>.Failure("Can only purchase items from active loans");
            }

            // All checks come before this call, so no charge is made for a rejected request; the
            // description reads RoadName and RoadNumber, which depends on RollingStock being
            // included above.
            var paymentResult = await _paymentService.ProcessPurchaseAsync(_currentUser.UserId.ToString(), request.PurchasePrice, $"Purchase of {loanEntity.RollingStock.RoadName} {loanEntity.RollingStock.RoadNumber}", cancellationToken);

            if (!paymentResult.IsSuccess)
            {
                return Result<Guid>.Failure($"Payment failed: {paymentResult.Error}");
            }

            // Sync EquipmentLoan, which shares the same Id as the domain Loan.
            var equipmentLoan = await _context.EquipmentLoans
                .FirstOrDefaultAsync(el => el.Id == loanEntity.Id, cancellationToken);

            if (equipmentLoan == null)
            {
                // The check above already made MemberId equal the caller's id text, so both
                // branches give the caller's id whenever that text parses as a Guid.
                var borrowerGuid = Guid.TryParse(loanEntity.MemberId, out var memberId)
                    ? memberId
                    : _currentUser.UserId;

                // The mirror copies the loan's dates and status and records the checkout condition
                // as Good, because the domain Loan does not supply one here.
                equipmentLoan = new EquipmentLoan
                {
                    OrganizationId        = loanEntity.OrganizationId,
                    RollingStockId        = loanEntity.RollingStockId,
                    BorrowerId            = borrowerGuid,
                    CheckoutDate          = loanEntity.CheckoutDate,
                    DueDate               = loanEntity.DueDate,
                    ReturnDate            = loanEntity.ReturnDate,
                    Status                = loanEntity.Status,
                    ConditionAtCheckout   = NorraTia.Domain.Enums.EquipmentCondition.Good,
                    ConditionAtReturn     = null
                };
                // Giving the new record the loan's Id keeps the shared-Id link that the lookup
                // above depends on.
                equipmentLoan.OverrideId(loanEntity.Id);
                _context.EquipmentLoans.Add(equipmentLoan);
            }

            var purchase = new LoanPurchase
            {
                Id = Guid.NewGuid(),
                LoanId = loanEntity.Id,
                PurchaseDate = DateTime.UtcNow,
                PurchasePrice = request.PurchasePrice,
                PaymentTransactionId = paymentResult.Value ?? string.Empty,
                Notes = request.Notes
            };

            _context.LoanPurchases.Add(purchase);

            // Update both records to Purchased status
            loanEntity.Status     = LoanStatus.Purchased;
            loanEntity.ReturnDate = DateTime.UtcNow;

            equipmentLoan.Status     = LoanStatus.Purchased;
            // Copying the value already set, rather than reading the clock again, keeps both
            // records on the same return time.
            equipmentLoan.ReturnDate = loanEntity.ReturnDate;

            loanEntity.RollingStock.UpdateNotes($"Purchased by borrower on {DateTime.UtcNow:yyyy-MM-dd}");
            
            // The purchase, both status changes and the rolling stock note are committed in this
            // one save.
            await _context.SaveChangesAsync(cancellationToken);

            return Result<Guid>.Success(purchase.Id);
        }
    }
}
