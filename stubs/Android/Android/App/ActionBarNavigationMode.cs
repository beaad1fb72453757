// Stands in for Mono.Android: Android.App.ActionBarNavigationMode.
namespace Android.App
{
	public enum ActionBarNavigationMode
	{
		Standard = 0,
		List = 1,
		Tabs = 2,
		Normal = 0,
	}
}
