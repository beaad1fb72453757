/*
 * Holds one secure wallet row: its row ID, name, type and JSON.
 */
namespace Core.Json
{
	public class SecureWalletItem
	{
		public long rowID { get; set; }
		public string Name { get; set; }
		public string Type { get; set; }
		public string JSON { get; set; }
	}
}
