// Stands in for Mono.Android: Android.Accounts (src only imports the namespace).
namespace Android.Accounts
{
	public partial class Account : Java.Lang.Object
	{
		public Account (string name, string type)
		{
			Name = name;
			Type = type;
		}

		public string Name { get; }

		public string Type { get; }
	}
}
