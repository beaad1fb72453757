// Stands in for the camera under card.io: the card the next CardIOActivity returns.
using Card.IO;

namespace StandIn
{
	public static partial class Host
	{
		static CreditCard suppliedCard;

		// The next card scan returns this card (once); with none supplied the scan is cancelled.
		public static void SupplyCard (string number, int expiryMonth, int expiryYear)
		{
			suppliedCard = new CreditCard (number, expiryMonth, expiryYear);
		}

		internal static CreditCard TakeSuppliedCard ()
		{
			var card = suppliedCard;
			suppliedCard = null;
			return card;
		}
	}
}
