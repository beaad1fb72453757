// Stands in for the app's backend: grows with the backend issue.
namespace Server
{
	public static class Program
	{
		public static void Main (string[] args)
		{
		}
	}
}
