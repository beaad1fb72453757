// Stands in for Mono.Android: Android.Provider.ContactsContract (contact and data-row column names, type labels).
using Android.Content.Res;

namespace Android.Provider
{
	public enum AddressDataKind
	{
		Custom = 0,
		Home = 1,
		Work = 2,
		Other = 3,
	}

	public enum EmailDataKind
	{
		Custom = 0,
		Home = 1,
		Work = 2,
		Other = 3,
		Mobile = 4,
	}

	public enum PhoneDataKind
	{
		Custom = 0,
		Home = 1,
		Mobile = 2,
		Work = 3,
		FaxWork = 4,
		FaxHome = 5,
		Pager = 6,
		Other = 7,
		Callback = 8,
		Car = 9,
		CompanyMain = 10,
		Isdn = 11,
		Main = 12,
		OtherFax = 13,
		Radio = 14,
		Telex = 15,
		TtyTdd = 16,
		WorkMobile = 17,
		WorkPager = 18,
		Assistant = 19,
		Mms = 20,
	}

	public sealed partial class ContactsContract : Java.Lang.Object
	{
		public partial class Contacts : Java.Lang.Object
		{
			public static Android.Net.Uri ContentUri {
				get { return Android.Net.Uri.Parse ("content://com.android.contacts/contacts"); }
			}

			public static class InterfaceConsts
			{
				public const string Id = "_id";
				public const string DisplayName = "display_name";
			}
		}

		// The columns of a data row (ContactsContract.Data): its id and the generic data1..data3.
		internal static class DataColumns
		{
			public const string Id = "_id";
			public const string Data1 = "data1";
			public const string Data2 = "data2";
			public const string Data3 = "data3";
		}

		public sealed partial class CommonDataKinds : Java.Lang.Object
		{
			/// <summary>
			/// The GetTypeLabel methods ignore their Resources and give fixed English labels,
			/// unlike Android, which reads them from the given resources; an empty custom label is
			/// returned as is here, where Android falls back to the type's label.
			/// </summary>
			static string Label (int type, string label, string[] names)
			{
				if (type == 0 && label != null)
					return label;
				return type > 0 && type < names.Length ? names [type] : names [0];
			}

			public sealed partial class StructuredPostal : Java.Lang.Object
			{
				public static class InterfaceConsts
				{
					public const string Id = DataColumns.Id;
					public const string Data1 = DataColumns.Data1;
					public const string Data2 = DataColumns.Data2;
					public const string Data3 = DataColumns.Data3;
				}

				public static string GetTypeLabel (Resources res, AddressDataKind type, string label)
				{
					return Label ((int) type, label, new [] { "Custom", "Home", "Work", "Other" });
				}
			}

			public sealed partial class Email : Java.Lang.Object
			{
				public static class InterfaceConsts
				{
					public const string Id = DataColumns.Id;
					public const string Data1 = DataColumns.Data1;
					public const string Data2 = DataColumns.Data2;
					public const string Data3 = DataColumns.Data3;
				}

				public static string GetTypeLabel (Resources res, EmailDataKind type, string label)
				{
					return Label ((int) type, label, new [] { "Custom", "Home", "Work", "Other", "Mobile" });
				}
			}

			public sealed partial class Phone : Java.Lang.Object
			{
				public static class InterfaceConsts
				{
					public const string Id = DataColumns.Id;
					public const string Data1 = DataColumns.Data1;
					public const string Data2 = DataColumns.Data2;
					public const string Data3 = DataColumns.Data3;
				}

				public static string GetTypeLabel (Resources res, PhoneDataKind type, string label)
				{
					return Label ((int) type, label, new [] {
						"Custom", "Home", "Mobile", "Work", "Work Fax", "Home Fax", "Pager", "Other", "Callback", "Car",
						"Company Main", "ISDN", "Main", "Other Fax", "Radio", "Telex", "TTY TDD", "Work Mobile",
						"Work Pager", "Assistant", "MMS" });
				}
			}

			public sealed partial class Website : Java.Lang.Object
			{
				public static class InterfaceConsts
				{
					public const string Id = DataColumns.Id;
					public const string Data1 = DataColumns.Data1;
					public const string Data2 = DataColumns.Data2;
					public const string Data3 = DataColumns.Data3;
				}
			}
		}
	}
}
