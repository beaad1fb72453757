/*
 * Supplies a blank, full-width fragment 200 density-independent pixels tall, which the list
 * fragment adds below its rows as a bottom spacer; every lifecycle override only defers to the
 * base class.
 */
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Util;
using Android.Widget;

namespace Core
{
	public class SpaceFragment_v2 : BaseFragment_v2
	{
		public SpaceFragment_v2()
		{
		}

		public static SpaceFragment_v2 newInstance()
		{
			var frag = new SpaceFragment_v2();

			return frag;
		}

		public override void OnSaveInstanceState(Bundle savedInstanceState)
		{
			base.OnSaveInstanceState(savedInstanceState);
		}

		#region Lifecycle
		public override void OnAttach(Context context)
		{
			base.OnAttach(context);
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{

			View view = InitialiseBaseLayout(inflater, container, savedInstanceState);

			// Converts 200 dp to pixels, rounding to nearest by adding 0.5 before truncation, e.g.
			// density 1.5 gives 300.5, stored as 300.
			LinearLayout.LayoutParams baseFrameLayoutParams =
					new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, (int)(200 * Context.Resources.DisplayMetrics.Density + 0.5f));
			view.LayoutParameters = baseFrameLayoutParams;

			return view;
		}

		public override void OnResume()
		{
			base.OnResume();
		}
		#endregion

	}
}
