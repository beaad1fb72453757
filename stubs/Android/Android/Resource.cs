// Stands in for Mono.Android: Android.Resource, the framework's resource ids.
namespace Android
{
	public sealed partial class Resource
	{
		public static partial class Id
		{
			public const int Background = 16908288;
			public const int Content = 16908290;
			public const int Empty = 16908292;
			public const int Home = 16908332;
			public const int Icon = 16908294;
			public const int List = 16908298;
			public const int Message = 16908299;
			public const int Progress = 16908301;
			public const int Summary = 16908304;
			public const int Text1 = 16908308;
			public const int Text2 = 16908309;
			public const int Title = 16908310;
		}

		public static partial class Layout
		{
			public const int SimpleListItem1 = 17367043;
			public const int SimpleListItem2 = 17367044;
			public const int SimpleListItemChecked = 17367045;
			public const int SimpleListItemSingleChoice = 17367055;
			public const int SimpleListItemMultipleChoice = 17367056;
			public const int SimpleSpinnerItem = 17367048;
			public const int SimpleSpinnerDropDownItem = 17367049;
			public const int SimpleDropDownItem1Line = 17367050;
			public const int SelectDialogItem = 17367057;
			public const int SelectDialogSingleChoice = 17367058;
		}

		public static partial class Drawable
		{
			public const int IcDialogAlert = 17301543;
			public const int IcDialogInfo = 17301659;
			public const int IcMenuDelete = 17301564;
			public const int IcMenuSearch = 17301583;
			public const int IcMenuRevert = 17301580;
			public const int ListSelectorBackground = 17301602;
			public const int SpinnerBackground = 17301610;
		}

		public static partial class Color
		{
			public const int Black = 17170444;
			public const int White = 17170443;
			public const int Transparent = 17170445;
			public const int DarkerGray = 17170432;
		}

		public static partial class Attribute
		{
			public const int SelectableItemBackground = 16843534;
			public const int TextColorPrimary = 16842806;
			public const int ColorPrimary = 16843827;
			public const int ActionBarSize = 16843499;
		}

		public static partial class Style
		{
			public const int ThemeTranslucentNoTitleBar = 16973840;
			public const int ThemeHoloLight = 16973934;
		}
	}
}
