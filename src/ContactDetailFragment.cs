/*
 * Shows one contact's details and lets the user pick a single value to hand back to a form.
 * SetContact restarts a cursor loader for the contact's name. It also restarts one loader for each
 * of "address", "email", "phone" and "web" found in the picker's filters. OnLoadFinished turns
 * each delivered cursor into a section of item views in the card, with dividers between sections,
 * and records every view it adds so a later redelivery can remove them and reload. Tapping an item
 * writes a quoted record for the node into the application's form values and finishes the
 * activity.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;

using Loader = Android.Support.V4.Content.Loader;
using CursorLoader = Android.Support.V4.Content.CursorLoader;
using ContentLoading = Android.Support.V4.Content;
using LoaderManager = Android.Support.V4.App.LoaderManager;
using Android.Net;
using Android.Database;
using System.Collections.Generic;
using Java.IO;
using Android.Support.V7.Widget;

namespace Core
{
	public class ContactDetailFragment : Android.Support.V4.App.Fragment, LoaderManager.ILoaderCallbacks
	{
		/// <summary>
		/// Bundle key under which the contact URI is stored in the fragment arguments and read back
		/// from saved state.
		/// </summary>
		public static string EXTRA_CONTACT_URI = "net.galnora.core.contactspicker.ui.EXTRA_CONTACT_URI";

		/// <summary>
		/// Loader IDs. CreateItemView switches on the literals 4 and 3, so renumbering the phone or
		/// email ID changes which rows get an action icon.
		/// </summary>
		private const int contactDetailQueryID = 1;
		private const int contactAddressQueryID = 2;
		private const int contactEmailAddressQueryID = 3;
		private const int contactPhoneQueryID = 4;
		private const int contactWebsiteQueryID = 5;

		private CoreApplication app;
		private ScrollView scrollView;
		private ViewGroup detailView;
		CardView cardViewDetails;
		LinearLayout cardViewContent;

		private Android.Net.Uri mContactUri;
		/// <summary>
		/// Its Filters decide which data kinds are queried. It is looked up by nodeID in
		/// OnCreateView and must be set before SetContact runs.
		/// </summary>
		public Node.FormControls.ContactPicker nodeContactPicker;
		/// <summary>
		/// Key into app.FormValues under which the tapped item's record is stored.
		/// </summary>
		private string nodeID;

		/// <summary>
		/// Data projections read Id plus Data1 to Data3. OnLoadFinished shows Data1 as the value,
		/// casts Data2 to the type enum and reads Data3 as the custom label.
		/// </summary>
		private string[] contactDetailProjection =
		{
			ContactsContract.Contacts.InterfaceConsts.Id,
			ContactsContract.Contacts.InterfaceConsts.DisplayName
		};

		private string[] contactAddressProjection =
		{
			ContactsContract.CommonDataKinds.StructuredPostal.InterfaceConsts.Id,
			ContactsContract.CommonDataKinds.StructuredPostal.InterfaceConsts.Data1,
			ContactsContract.CommonDataKinds.StructuredPostal.InterfaceConsts.Data2,
			ContactsContract.CommonDataKinds.StructuredPostal.InterfaceConsts.Data3,
		};

		/// <summary>
		/// Every data query targets the same contact data directory, so each selection keeps only
		/// the rows of one mimetype.
		/// </summary>
		private string contactAddressSelection = "mimetype='vnd.android.cursor.item/postal-address_v2'";

		private string[] contactEmailAddressProjection =
		{
			ContactsContract.CommonDataKinds.Email.InterfaceConsts.Id,
			ContactsContract.CommonDataKinds.Email.InterfaceConsts.Data1,
			ContactsContract.CommonDataKinds.Email.InterfaceConsts.Data2,
			ContactsContract.CommonDataKinds.Email.InterfaceConsts.Data3,
		};

		private string contactEmailAddressSelection = "mimetype='vnd.android.cursor.item/email_v2'";

		private string[] contactPhoneProjection =
		{
			ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Id,
			ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Data1,
			ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Data2,
			ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Data3
		};

		private string contactPhoneSelection = "mimetype='vnd.android.cursor.item/phone_v2'";

		private string[] contactWebsiteProjection =
		{
			ContactsContract.CommonDataKinds.Website.InterfaceConsts.Id,
			ContactsContract.CommonDataKinds.Website.InterfaceConsts.Data1,
			ContactsContract.CommonDataKinds.Website.InterfaceConsts.Data2,
			ContactsContract.CommonDataKinds.Website.InterfaceConsts.Data3
		};

		private string contactWebsiteSelection = "mimetype='vnd.android.cursor.item/website'";

		/// <summary>
		/// Running section counter. CreateSectionDivider adds nothing when handed 1, so the first
		/// section to arrive gets no divider.
		/// </summary>
		private int sectionCount = 0;
		/// <summary>
		/// IDs of loaders that have delivered since the last rebuild; a repeated ID marks a reload
		/// and triggers a full rebuild.
		/// </summary>
		private HashSet<int> deliveredLoaders = new HashSet<int>();
		/// <summary>
		/// Every view this class added to cardViewContent, so a rebuild removes exactly these and
		/// leaves the layout's own children.
		/// </summary>
		private List<View> addedViews = new List<View>();

		/// <summary>
		/// Parameterless constructor used when the framework recreates the fragment; state then
		/// comes only from Arguments.
		/// </summary>
		public ContactDetailFragment()
		{
		}

		/// <summary>
		/// Stores the contact URI and node ID in the arguments bundle so both survive recreation.
		/// </summary>
		public static ContactDetailFragment newInstance(Android.Net.Uri contactUri, string nodeID)
		{
			ContactDetailFragment fragment = new ContactDetailFragment();

			Bundle args = new Bundle();
			args.PutParcelable(EXTRA_CONTACT_URI, contactUri);
			args.PutString("nodeID", nodeID);

			// Also set directly, so on first creation OnCreateView does not need to read the
			// argument.
			fragment.nodeID = nodeID;
			fragment.Arguments = args;

			return fragment;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			app = (CoreApplication)this.Activity.Application;
			// After recreation the field is null, so the ID is recovered from the arguments
			// bundle.
			if (nodeID == null && Arguments != null)
				nodeID = Arguments.GetString("nodeID");
			nodeContactPicker = app.NodeStore.NodeWithID(nodeID) as Node.FormControls.ContactPicker;

			// The inflated scroll view is both the returned root and the parent searched for the
			// card and its content container.
			scrollView = (ScrollView)inflater.Inflate(Core.Resource.Layout.FragmentDetailContact, container, false);
			detailView = (LinearLayout)scrollView.FindViewById(Core.Resource.Id.contact_detail_container);

			cardViewDetails = (CardView)scrollView.FindViewById(Core.Resource.Id.contact_detail_card);
			cardViewContent = (LinearLayout)scrollView.FindViewById(Core.Resource.Id.contact_detail_content_view);

			return scrollView;
		}

		public override void OnActivityCreated(Android.OS.Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);

			// On first creation the URI comes from the arguments; when restored, it is read from
			// the saved state under the same key.
			if (savedInstanceState == null)
			{
				SetContact(Arguments != null ? (Android.Net.Uri)Arguments.GetParcelable(EXTRA_CONTACT_URI) : null);
			}
			else
			{
				SetContact((Android.Net.Uri)savedInstanceState.GetParcelable(EXTRA_CONTACT_URI));
			}

			scrollView.SetBackgroundColor(Android.Graphics.Color.ParseColor("#FAFAFA"));
		}

		/// <summary>
		/// RestartLoader discards any loader with the same ID, so calling this again reloads from
		/// scratch. The name query always runs; each data query runs only when its word appears in
		/// the picker's filters.
		/// </summary>
		public void SetContact(Android.Net.Uri contactLookupUri)
		{
			mContactUri = contactLookupUri;

			LoaderManager.RestartLoader(contactDetailQueryID, null, this);

			if (nodeContactPicker.Filters.Contains("address"))
				LoaderManager.RestartLoader(contactAddressQueryID, null, this);

			if (nodeContactPicker.Filters.Contains("email"))
				LoaderManager.RestartLoader(contactEmailAddressQueryID, null, this);

			if (nodeContactPicker.Filters.Contains("phone"))
				LoaderManager.RestartLoader(contactPhoneQueryID, null, this);

			if (nodeContactPicker.Filters.Contains("web"))
				LoaderManager.RestartLoader(contactWebsiteQueryID, null, this);
		}

		/// <summary>
		/// Data loaders query the contact URI with "data" appended and narrow the rows by mimetype.
		/// Unknown IDs yield null.
		/// </summary>
		public Loader OnCreateLoader(int id, Bundle args)
		{

			switch (id)
			{
				case contactDetailQueryID:
					return new CursorLoader(Activity, mContactUri, contactDetailProjection, null, null, null);

				case contactAddressQueryID:
					Android.Net.Uri a = Android.Net.Uri.WithAppendedPath(mContactUri, "data");
					return new CursorLoader(Activity, a, contactAddressProjection, contactAddressSelection, null, null);

				case contactEmailAddressQueryID:
					Android.Net.Uri b = Android.Net.Uri.WithAppendedPath(mContactUri, "data");
					return new CursorLoader(Activity, b, contactEmailAddressProjection, contactEmailAddressSelection, null, null);

				case contactPhoneQueryID:
					Android.Net.Uri c = Android.Net.Uri.WithAppendedPath(mContactUri, "data");
					return new CursorLoader(Activity, c, contactPhoneProjection, contactPhoneSelection, null, null);

				case contactWebsiteQueryID:
					Android.Net.Uri d = Android.Net.Uri.WithAppendedPath(mContactUri, "data");
					return new CursorLoader(Activity, d, contactWebsiteProjection, contactWebsiteSelection, null, null);

				default:
					return null;
			}
		}

		/// <summary>
		/// Sections appear in whatever order the loaders finish. Duplicates are dropped only within
		/// one cursor, since sentItems is rebuilt on each call.
		/// </summary>
		public void OnLoadFinished(Loader loader, Java.Lang.Object data)
		{
			ICursor cursor = Android.Runtime.Extensions.JavaCast<ICursor>(data);
			// Without a contact URI nothing is rendered.
			if (mContactUri == null)
			{
				return;
			}

			// HashSet.Add returns false when this loader has already delivered. In that case the
			// whole card is cleared, the counters are reset and every loader is restarted, rather
			// than just one section being patched.
			if (!deliveredLoaders.Add(loader.Id))
			{
				foreach (var view in addedViews)
					cardViewContent.RemoveView(view);
				addedViews.Clear();
				deliveredLoaders.Clear();
				sectionCount = 0;
				SetContact(mContactUri);
				return;
			}

			List<string> sentItems = new List<string>();

			switch (loader.Id)
			{
				// Only the first row is used: its display name becomes the activity title, and no
				// section is built.
				case contactDetailQueryID:
					if (cursor.MoveToFirst())
					{
						string name = cursor.GetString(cursor.GetColumnIndex("display_name"));
						Activity.Title = name;
					}
					break;

				case contactAddressQueryID:
					if (cursor.Count > 0)
					{
						// Unlike the other branches, this one increments twice. If addresses
						// arrive first, sectionCount goes 0→1, the divider call with 1 adds
						// nothing, and the count becomes 2; a phone cursor then makes it 3 and
						// gets a divider. If addresses arrive second, the divider call sees 2 and
						// adds one.
						sectionCount++;
						CreateSectionDivider(sectionCount);
						sectionCount++;
					}

					// Positions count every cursor row, including skipped duplicates, so they
					// follow cursor order rather than the order of rendered views.
					int addressPos = 1;

					if (cursor.MoveToFirst())
					{
						do
						{
							string address = cursor.GetString(cursor.GetColumnIndex("data1"));

							var type = (AddressDataKind)cursor.GetInt(cursor.GetColumnIndex(ContactsContract.CommonDataKinds.StructuredPostal.InterfaceConsts.Data2));
							var label = cursor.GetString(cursor.GetColumnIndex(ContactsContract.CommonDataKinds.StructuredPostal.InterfaceConsts.Data3));
							var typeLabel = ContactsContract.CommonDataKinds.StructuredPostal.GetTypeLabel(Resources, type, label);

							// Skips a value already rendered from this cursor. The first row is
							// never skipped, so position 1 always becomes a view.
							if (!sentItems.Contains(address))
							{
								RenderDetails(addressPos, contactAddressQueryID, address, label, typeLabel);
								sentItems.Add(address);
							}


							addressPos++;
						} while (cursor.MoveToNext());
					}

					break;

				case contactEmailAddressQueryID:
					if (cursor.Count > 0)
					{
						sectionCount++;
						CreateSectionDivider(sectionCount);
					}

					int emailPos = 1;

					if (cursor.MoveToFirst())
					{
						do
						{
							string emailAddress = cursor.GetString(cursor.GetColumnIndex("data1"));

							var type = (EmailDataKind)cursor.GetInt(cursor.GetColumnIndex(ContactsContract.CommonDataKinds.Email.InterfaceConsts.Data2));
							var label = cursor.GetString(cursor.GetColumnIndex(ContactsContract.CommonDataKinds.Email.InterfaceConsts.Data3));
							var typeLabel = ContactsContract.CommonDataKinds.Email.GetTypeLabel(Resources, type, label);

							if (!sentItems.Contains(emailAddress))
							{
								RenderDetails(emailPos, contactEmailAddressQueryID, emailAddress, label, typeLabel);
								sentItems.Add(emailAddress);
							}

							emailPos++;

						} while (cursor.MoveToNext());
					}

					break;

				case contactPhoneQueryID:

					if (cursor.Count > 0)
					{
						sectionCount++;
						CreateSectionDivider(sectionCount);
					}

					int phonePos = 1;

					if (cursor.MoveToFirst())
					{
						do
						{
							string phone = cursor.GetString(cursor.GetColumnIndex("data1"));

							var type = (PhoneDataKind)cursor.GetInt(cursor.GetColumnIndex(ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Data2));
							var label = cursor.GetString(cursor.GetColumnIndex(ContactsContract.CommonDataKinds.Phone.InterfaceConsts.Data3));
							var typeLabel = ContactsContract.CommonDataKinds.Phone.GetTypeLabel(Resources, type, label);

							if (!sentItems.Contains(phone))
							{
								RenderDetails(phonePos, contactPhoneQueryID, phone, label, typeLabel);
								sentItems.Add(phone);
							}

							phonePos++;

						} while (cursor.MoveToNext());
					}
					break;

				case contactWebsiteQueryID:

					if (cursor.Count > 0)
					{
						sectionCount++;
						CreateSectionDivider(sectionCount);
					}

					int webPos = 1;

					if (cursor.MoveToFirst())
					{
						do
						{
							string web = cursor.GetString(cursor.GetColumnIndex("data1"));

							if (!sentItems.Contains(web))
							{
								// Websites pass empty labels, so a picked website's record carries
								// an empty label.
								RenderDetails(webPos, contactWebsiteQueryID, web, "", "");
								sentItems.Add(web);
							}

							webPos++;

						} while (cursor.MoveToNext());
					}
					break;

			}
		}

		/// <summary>
		/// CreateItemView takes the two labels in the opposite order, and the call passes them in
		/// that order, so each label lands in the matching parameter.
		/// </summary>
		public void RenderDetails(int pos, int queryType, string detail, string customLabel, string typeLabel)
		{
			var itemView = CreateItemView(pos, queryType, detail, typeLabel, customLabel);
			cardViewContent.AddView(itemView);
			addedViews.Add(itemView);
		}

		public LinearLayout CreateItemView(int pos, int queryType, string value, string typeLabel, string customLabel)
		{
			// Stays "object" for addresses and websites; only phone and email override it.
			var selectedType = "object";

			var inflater = LayoutInflater.From(Context);
			var itemView = (LinearLayout)inflater.Inflate(Core.Resource.Layout.FragmentDetailContactItem, null, false);

			var itemValue = itemView.FindViewById<TextView>(Resource.Id.subview_item_value);
			itemValue.Text = value;

			var itemLabelType = itemView.FindViewById<TextView>(Core.Resource.Id.subview_item_label_type);
			itemLabelType.Text = typeLabel;

			var actionIcon = itemView.FindViewById<ImageView>(Core.Resource.Id.item_action_icon);

			//utility icons
			switch (queryType)
			{
				// Only the first row of a phone or email section shows the icon. Later rows are
				// set Invisible, not Gone, so they keep the icon's space and stay aligned.
				case 4:
					//item header
					if (pos == 1)
						actionIcon.SetImageResource(Core.Resource.Drawable.ic_fa_call);
					else actionIcon.Visibility = ViewStates.Invisible;

					selectedType = "phone";
					break;

				case 3:
					//item header
					if (pos == 1)
						actionIcon.SetImageResource(Core.Resource.Drawable.ic_fa_email);
					else actionIcon.Visibility = ViewStates.Invisible;

					selectedType = "email";
					break;
			}

			var itemPhoneValue = itemView.FindViewById<RelativeLayout>(Core.Resource.Id.subview_container);
			// The handler captures this row's value and labels. It prefers the type label, falls
			// back to the custom label, and otherwise uses an empty string.
			itemPhoneValue.Click += (sender, args) =>
			{
				var actualType = string.Empty;

				if (typeLabel != null)
					actualType = typeLabel;
				else if (customLabel != null)
					actualType = customLabel;

				// Example: a phone with type label "Mobile" and value "555 1234" yields {'type':
				// 'phone', 'label': 'mobile','value': '555 1234'}.
				string returnValue = "{'type': '" + selectedType.ToLower() + "', 'label': '" + EscapeValue(actualType.ToLower()) + "','value': '" + EscapeValue(value) + "'}";

				// The record replaces any earlier value for this node, and the flag is set before
				// the activity finishes.
				app.FormValues[nodeID] = returnValue;
				app.closingContactPicker = true;
				Activity.Finish();
			};

			return itemView;
		} 

		private static string EscapeValue(string s)
		{
			// Backslashes are doubled before quotes are escaped; the reverse order would double
			// the backslash added for each quote. For example, it's becomes it\'s and a\b becomes
			// a\\b, while null becomes an empty string.
			return (s ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
		}

		public void CreateSectionDivider(int count)
		{
			// A divider goes only above sections after the first. It is tracked in addedViews so a
			// rebuild removes it too.
			if (count != 1)
			{
				var inflater = LayoutInflater.From(Context);
				var itemView = (LinearLayout)inflater.Inflate(Core.Resource.Layout.FragmentDetailContactSectionItem, null, false);
				cardViewContent.AddView(itemView);
				addedViews.Add(itemView);
			}
		}

		/// <summary>
		/// Nothing needs releasing here, because the rendered views hold strings read from the
		/// cursor, not the cursor itself.
		/// </summary>
		public void OnLoaderReset(Loader p0)
		{
		}
	}
}
