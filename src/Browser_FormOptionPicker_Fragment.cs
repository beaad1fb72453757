/*
 * Shows an option picker node as a row of 50dp image buttons, one for each child Image node, and
 * records the chosen option in app.FormValues under the picker's ID. OnCreateView reads any stored
 * active position from the node's tags, then SetUpView styles the container and
 * PopulateOptionPicker builds the buttons. For each child it starts two background loads, "off"
 * from Uri and "on" from AlternateUri, cached on disk and in app.BitmapCache. Each bitmap that
 * loads raises imageDownloadCount, and when that equals twice the child count SetDefaultValue
 * highlights the preselected option. Tapping a button toggles it through SelectOption and
 * SetOptionValue.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using System.IO;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views.InputMethods;
using Android.Locations;


namespace Core
{
	public class Browser_FormOptionPicker_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		public Node.FormControls.OptionPicker nodeOptionPicker;
		/// <summary>
		/// Index of the preselected child, or -1 for none; filled from the node's ActivePosition
		/// tag and used only by SetDefaultValue.
		/// </summary>
		public int childActivePosition = -1;

		private float parentWidthPx;

		/// <summary>
		/// Raised once for each bitmap stored into a ChildImageViewTag; SetDefaultValue compares it
		/// with twice the child count.
		/// </summary>
		public int imageDownloadCount = 0;

		/// <summary>
		/// The fields are set here because OnCreateView reads node, tagName and parentWidthPx when
		/// the view is built.
		/// </summary>
		public static Browser_FormOptionPicker_Fragment newInstance(INode _node, string _tagName, float _parentWidthPx = 0f)
		{
			Browser_FormOptionPicker_Fragment f = new Browser_FormOptionPicker_Fragment ();
			f.node = _node;
			f.tagName = _tagName;
			f.parentWidthPx = _parentWidthPx;
			return f;
		}

		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			activity = (ABS_Browser_Activity)_activity;
		}
		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)((Activity)activity).Application;

			fragmentView = inflater.Inflate (Resource.Layout.Browser_Node_Info_Fragment, container, false);
			flowLayoutView = new FlowLayout (activity);
			((ViewGroup)fragmentView).AddView (flowLayoutView);

			//Restore State after Orientation Change if there is nothing in the bundle
			RestoreStateFromBundle(bundle, app);

			if (node != null)
			{
				// SetOptionValue and SetDefaultValue use this node's ID as the FormValues key.
				nodeOptionPicker = node as Node.FormControls.OptionPicker;

				if (node.HasTag ("Node.FormControls.ActivePosition")) {
					string ActiveChildPosition = node.GetTag ("Node.FormControls.ActivePosition");
					// If the tag does not parse, TryParse sets childActivePosition to 0 rather
					// than -1, so the first child is then preselected.
					if (int.TryParse (ActiveChildPosition, out childActivePosition)) {
					}
				}

				SetUpView();

				CheckPinning();

				FragmentViewTag FVTag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(FVTag);
			}
			return fragmentView;
		}

		public void SetUpView()
		{
			BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle(node);
			BrowserViewHelper.SetContainerStyles(
				activity,
				cellStyle,
				fragmentView,
				node.ID,
				parentWidthPx
			);

			PopulateOptionPicker ();
		}


		/// <summary>
		/// Per-button state kept in the ImageView's Tag; offBmp and onBmp are filled by the
		/// background loads and stay null until they finish. position is the index into
		/// listChildImageNodes.
		/// </summary>
		public class ChildImageViewTag
		{
			public Node.Media.Image node { get; set; }
			public bool isSelected { get; set; }
			public int width { get; set; }
			public int height { get; set; }
			public Bitmap offBmp { get; set; }
			public Bitmap onBmp { get; set; }
			public int position { get; set; }
		}

		public FlowLayout flowLayoutView;
		public List<INode> listChildImageNodes;
		public List<ImageView> listChildImageViews;
		public void PopulateOptionPicker()
		{
			listChildImageViews = new List<ImageView>();

			// Only Image children are kept, ordered by SortOrder then Name; this order defines the
			// positions that SetOptionValue stores and SetDefaultValue matches.
			listChildImageNodes = ((CoreApplication)((Activity)activity).Application).NodeStore.Children(this.node.ID)
				.Where(node => node is Node.Media.Image).OrderBy(node => node.SortOrder).ThenBy(node => node.Name).ToList();

			int pos = 0; 
			listChildImageNodes.ForEach (childNode => {

				//***Image Create***
				LinearLayout ll = new LinearLayout (activity);

				ImageView childImageView = new ImageView (activity);
				// Converts 50dp to pixels with rounding, e.g. density 2.0 gives 100.5, stored as
				// 100; density 1.5 gives 75.5, stored as 75.
				int imgViewWidthPx = (int)(50f * ((Activity)activity).Resources.DisplayMetrics.Density + 0.5f);
				int imgViewHeightPx = (int)(50f * ((Activity)activity).Resources.DisplayMetrics.Density + 0.5f);
				ChildImageViewTag childImageViewTag = new ChildImageViewTag (){
					node = childNode as Node.Media.Image,
					isSelected = false,
					width = imgViewWidthPx,
					height = imgViewHeightPx,
					position = pos
				}; childImageView.Tag = new Utilities.JavaLangObjectWrapper<ChildImageViewTag>(childImageViewTag);
				// Each child starts two tasks that run off the UI thread, one for each image
				// state, and both update the same tag object.
				Task t1 = new Task (async () => {
					await this.GetOptionPickerImageViewImages (childImageViewTag, "off", activity, childImageView, imgViewWidthPx, imgViewHeightPx, true);
				}); t1.Start ();

				Task t2 = new Task (async () => {
					await this.GetOptionPickerImageViewImages (childImageViewTag, "on", activity, childImageView, imgViewWidthPx, imgViewHeightPx, true);
				}); t2.Start ();

				LinearLayout.LayoutParams ipLPs = new LinearLayout.LayoutParams (imgViewWidthPx, imgViewHeightPx);
				childImageView.LayoutParameters = (ipLPs);
				ll.LayoutParameters = (ipLPs);

				//***Image Add***
				ll.AddView (childImageView);
				flowLayoutView.AddView (ll);

				listChildImageViews.Add (childImageView);

				pos += 1;

			});

			// Click handlers are attached after every view exists, because SelectOption walks
			// listChildImageViews.
			listChildImageViews.ForEach (_childImageView => {
				_childImageView.Click += delegate {
					this.SelectOption(_childImageView);
				};
			});
		}

		/// <summary>
		/// Runs from a click on the UI thread, so the posted reset to every offBmp happens before
		/// the tapped view is set. The first tap shows onBmp and stores the position; a second tap
		/// shows offBmp and removes the values. If the needed bitmap has not loaded yet, the image
		/// and the form value stay unchanged, but isSelected still flips.
		/// </summary>
		public void SelectOption(ImageView childImageView){
			((Activity)activity).RunOnUiThread (() => {
				listChildImageViews.ForEach (_childImageView => {
					ChildImageViewTag _childImageViewTag = ((Utilities.JavaLangObjectWrapper<ChildImageViewTag>)_childImageView.Tag).Value;
					if(_childImageViewTag.offBmp != null){
						_childImageView.SetImageBitmap (_childImageViewTag.offBmp); //[CELL STYLE - SELECTED OFF BEHAVIOUR]
					}
					_childImageView.Invalidate ();
				});
				flowLayoutView.Invalidate ();
			});

			ChildImageViewTag childImageViewTag = ((Utilities.JavaLangObjectWrapper<ChildImageViewTag>)childImageView.Tag).Value;
			if (!childImageViewTag.isSelected) {
				if(childImageViewTag.onBmp != null){
					childImageView.SetImageBitmap (childImageViewTag.onBmp); //[CELL STYLE - SELECTED ON BEHAVIOUR]
					SetOptionValue (childImageViewTag.position);
				}
			} else {
				if(childImageViewTag.offBmp != null){
					childImageView.SetImageBitmap (childImageViewTag.offBmp); //[CELL STYLE - SELECTED OFF BEHAVIOUR]
					SetOptionValue (-1);
				}
			}
			childImageView.Invalidate (); //forces a redraw

			childImageViewTag.isSelected = !childImageViewTag.isSelected;
			childImageView.Tag = new Utilities.JavaLangObjectWrapper<ChildImageViewTag>(childImageViewTag);
		}

		/// <summary>
		/// Acts only on the last expected load, e.g. 3 children need 6. It shows onBmp at
		/// childActivePosition and writes only the ActivePosition key, not the Uri key.
		/// </summary>
		public void SetDefaultValue(int _imageDownloadCount){
			if (_imageDownloadCount == listChildImageNodes.Count * 2) {
				((Activity)activity).RunOnUiThread (() => {
					int activePos = 0; //reset to zero
					listChildImageViews.ForEach (_childImageView => {
						ChildImageViewTag _childImageViewTag = ((Utilities.JavaLangObjectWrapper<ChildImageViewTag>)_childImageView.Tag).Value;
						if(childActivePosition != -1 && childActivePosition == activePos){
							_childImageView.SetImageBitmap (_childImageViewTag.onBmp); //[CELL STYLE - SELECTED ON BEHAVIOUR]
							app.FormValues[nodeOptionPicker.ID + "ActivePosition"] = childActivePosition.ToString();
							_childImageView.Invalidate (); //forces a redraw
							flowLayoutView.RequestLayout();
						}
						activePos++;
					});
				});
			}
		}

		/// <summary>
		/// A real position stores the child's Uri and its index under the picker ID; -1 removes
		/// both keys.
		/// </summary>
		public void SetOptionValue(int position){
			if (position != -1) {
				Node.Media.Image childImageNode = listChildImageNodes [position] as Node.Media.Image;
				app.FormValues[nodeOptionPicker.ID] = childImageNode.Uri;
				app.FormValues[nodeOptionPicker.ID + "ActivePosition"] = position.ToString();
			} else {
				app.FormValues.Remove(nodeOptionPicker.ID);
				app.FormValues.Remove (nodeOptionPicker.ID + "ActivePosition");
			}
		}

		//Cache!!!
		public async Task GetOptionPickerImageViewImages(ChildImageViewTag childImageViewTag, string state, ICoreActivity _activity, ImageView imgView, int _imgViewWidthPx, int _imgViewHeightPx = 0, bool _optimiseImage = false)
		{
			try
			{
				// The "off" state loads Uri and "on" loads AlternateUri; the escaped string is
				// both the download address and the cache key source.
				string strWebFilePath = Uri.EscapeUriString (state == "off" ? childImageViewTag.node.Uri : childImageViewTag.node.AlternateUri);
				string strSdPath = System.Environment.GetFolderPath (System.Environment.SpecialFolder.Personal);
				// The cache file name is the MD5 of the escaped URL plus ".png" in the Personal
				// folder, so the same URL reuses one file across pickers.
				string strCachedFileName = Utilities.Security.GenerateMD5 (strWebFilePath) + ".png";
				string strCachedFilePath = System.IO.Path.Combine (strSdPath, strCachedFileName);

				FileInfo file = new FileInfo(strCachedFilePath);

				// On cancellation or any download error the method returns before
				// SetOptionPickerImageViewImages, so this image adds nothing to
				// imageDownloadCount.
				if (!file.Exists) {
					WebClient webClient = new WebClient ();
					Uri uri = new Uri (strWebFilePath);
					byte[] bytes = null;
					try
					{
						bytes = await webClient.DownloadDataTaskAsync(uri);
					}
					catch(System.Threading.Tasks.TaskCanceledException){
						Utilities.ConsoleLog ("Task Cancelled!");
						return;
					}
					catch(Exception e) { 
						Utilities.ConsoleLog(e.ToString()); 
						return;
					}

					// The bytes are written to disk first so that the decode below always reads
					// from the cached file.
					FileStream sourceStream = new FileStream(strCachedFilePath, FileMode.OpenOrCreate);
					await sourceStream.WriteAsync(bytes, 0, bytes.Length);
					sourceStream.Close();

					await SetOptionPickerImageViewImages(childImageViewTag,state, _activity, imgView, strCachedFilePath, strCachedFileName, _imgViewWidthPx, _imgViewHeightPx, _optimiseImage);
				}else{
					await SetOptionPickerImageViewImages(childImageViewTag,state, _activity, imgView, strCachedFilePath, strCachedFileName, _imgViewWidthPx, _imgViewHeightPx, _optimiseImage);
				}
			}
			catch (Exception e)
			{

			}
		}

		public async Task SetOptionPickerImageViewImages(ChildImageViewTag childImageViewTag, string state, ICoreActivity _activity, ImageView _imgView, string _strCachedFilePath, string hashedFilename, int _imgViewWidthPx, int _imgViewHeightPx, bool _optimiseImage)
		{
			app = (CoreApplication)((Activity)_activity).Application;
			try
			{
				Bitmap bitmap = null;
				// The in-memory cache is keyed by the cached file path, so a repeated image skips
				// decoding.
				if (app != null && app.BitmapCache.ContainsKey(_strCachedFilePath))
				{
					bitmap = app.BitmapCache[_strCachedFilePath];
				}

				if (bitmap == null)
				{
					if (_optimiseImage)
					{
						Android.Graphics.BitmapFactory.Options options = new Android.Graphics.BitmapFactory.Options();
						// A bounds-only decode fills OutWidth and OutHeight without allocating
						// pixels.
						options.InJustDecodeBounds = true;

						await Android.Graphics.BitmapFactory.DecodeFileAsync(_strCachedFilePath, options);

						// Scales the source to the view width, e.g. a 400x300 image for a 100px
						// view gives scaleFactor 4 and heightPx 75, which go to
						// CalculateInSampleSize.
						float scaleFactor = (float)options.OutWidth / _imgViewWidthPx;
						int heightPx = System.Convert.ToInt32((float)options.OutHeight / scaleFactor); //Need this to determine if Height is < or > than Device Height
						options.InSampleSize = BrowserViewHelper.CalculateInSampleSize(options, _imgViewWidthPx, heightPx);

						options.InJustDecodeBounds = false;

						bitmap = await Android.Graphics.BitmapFactory.DecodeFileAsync(_strCachedFilePath, options);


					}
					else
					{
						bitmap = await Android.Graphics.BitmapFactory.DecodeFileAsync(_strCachedFilePath);
					}

					if (app != null)
					{
						app.BitmapCache[_strCachedFilePath] = bitmap;
					}
				}



				// Both bitmaps are kept on the tag for SelectOption, but only the "off" image is
				// shown at first.
				if (state == "off") {
					childImageViewTag.offBmp = bitmap;
				}else {
					childImageViewTag.onBmp = bitmap;
				}
				if(state == "off"){ //default image
					((Activity)activity).RunOnUiThread (() => {
						_imgView.SetImageBitmap (bitmap);
					});
				}

				// Reached only when decoding and caching did not throw.
				imageDownloadCount++;
			}
			catch (Exception e)
			{

			}

			// Called after every attempt, including failed ones; SetDefaultValue acts only when
			// the count matches.
			SetDefaultValue(imageDownloadCount);
		}
		//endCache!!!

		public override void UpdateContent (INode _node)
		{
			try {
				// Replaces the node and rebuilds on the UI thread; childActivePosition is not
				// reread from the new node's tags here.
				node = _node;
				nodeOptionPicker = node as Node.FormControls.OptionPicker;

				FragmentViewTag FVTag = new FragmentViewTag (node, tagName);
				fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(FVTag);

				((Activity)activity).RunOnUiThread(() => {
					SetUpView();
				}); //close runonuithread
			} catch {

			}
		}

		/// <summary>
		/// These lifecycle overrides only forward to the base class.
		/// </summary>
		public override void OnResume ()
		{
			base.OnResume ();
		}
		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}
		public override void OnDestroyView ()
		{
			base.OnDestroyView ();
		}

		public override void OnCreateContextMenu(IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu(menu, view, menuInfo);
		}

		public override void OnPause ()
		{
			base.OnPause ();
		}
	}
}
