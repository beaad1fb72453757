/*
 * Lists iterator kinds: Tags, Unknown, and voucher, secure-wallet and ticket-transfer conditions,
 * most paired with a No form.
 */
namespace Core
{
	public enum IteratorType
	{
		Tags,
		Unknown,
		ActiveVouchers,
		AvailableVouchers,
		ExpiredVouchers,
		NoVouchers,
		NoActiveVouchers,
		NoAvailableVouchers,
		NoActiveOrAvailableVouchers,
		NoExpiredVouchers,
		SecureWalletItems,
		NoSecureWalletItems,
		TicketTransferAvailable,
		NoTicketTransferAvailable
	}
}
