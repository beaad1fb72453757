// Stands in for Mono.Android: Android.Media.MediaPlayer and AudioManager; a started sound is recorded in StandIn.Host.PlayedSounds.
namespace Android.Media
{
	public enum RingerMode
	{
		Silent = 0,
		Vibrate = 1,
		Normal = 2,
	}

	public partial class AudioManager : Java.Lang.Object
	{
		internal AudioManager ()
		{
		}

		public RingerMode RingerMode { get; set; } = RingerMode.Normal;
	}

	public partial class MediaPlayer : Java.Lang.Object
	{
		string source;

		public MediaPlayer ()
		{
		}

		public static MediaPlayer Create (Android.Content.Context context, int resid)
		{
			return new MediaPlayer { source = "raw/" + context.Resources.GetResourceEntryName (resid) };
		}

		public bool IsPlaying { get; private set; }

		public void Start ()
		{
			if (source == null)
				throw new Java.Lang.IllegalStateException ();
			// Playback starts again even after Stop, whereas Android needs Prepare before Start.
			IsPlaying = true;
			StandIn.Host.RecordSound (source);
		}

		public void Stop ()
		{
			IsPlaying = false;
		}

		public void Reset ()
		{
			IsPlaying = false;
			source = null;
		}

		public void Release ()
		{
			IsPlaying = false;
			source = null;
		}
	}
}
