// Stands in for Mono.Android and the Android support libraries: the class tree of the types that
// src/ uses. Each type's base is declared here only; its members live in the files of its namespace.
using System;

namespace Java.Lang
{
	public partial class Object : IDisposable, Android.Runtime.IJavaObject { }
	public partial class Throwable : System.Exception { }
	public partial class Exception : Throwable { }
	public partial class RuntimeException : Exception { }
}

namespace Android.Runtime
{
	public partial interface IJavaObject : IDisposable { }
}

namespace Android.Content
{
	public partial class Context : Java.Lang.Object { }
	public partial class ContextWrapper : Context { }
	public partial class BroadcastReceiver : Java.Lang.Object { }
	public partial class Intent : Java.Lang.Object { }
}

namespace Android.OS
{
	public partial class Bundle : Java.Lang.Object { }
	public partial class Handler : Java.Lang.Object { }
	public partial class Looper : Java.Lang.Object { }
}

namespace Android.Views
{
	public partial class ContextThemeWrapper : Android.Content.ContextWrapper { }
	public partial class View : Java.Lang.Object { }
	public partial class ViewGroup : View { }
	public partial class LayoutInflater : Java.Lang.Object { }
}

namespace Android.App
{
	public partial class Application : Android.Content.ContextWrapper { }
	public partial class Activity : Android.Views.ContextThemeWrapper { }
	public partial class Service : Android.Content.ContextWrapper { }
	public partial class IntentService : Service { }
	public partial class Fragment : Java.Lang.Object { }
	public partial class DialogFragment : Fragment { }
	public partial class FragmentManager : Java.Lang.Object { }
	public partial class FragmentTransaction : Java.Lang.Object { }
	public partial class Dialog : Java.Lang.Object, Android.Content.IDialogInterface { }
	public partial class AlertDialog : Dialog { }
	public partial class ProgressDialog : AlertDialog { }
	public partial class DatePickerDialog : AlertDialog { }
	public partial class TimePickerDialog : AlertDialog { }
}

namespace Android.Content
{
	public partial interface IDialogInterface { }
}

namespace Android.Widget
{
	public partial class TextView : Android.Views.View { }
	public partial class EditText : TextView { }
	public partial class AutoCompleteTextView : EditText { }
	public partial class Button : TextView { }
	public partial class CompoundButton : Button { }
	public partial class CheckBox : CompoundButton { }
	public partial class Switch : CompoundButton { }
	public partial class ToggleButton : CompoundButton { }
	public partial class RadioButton : CompoundButton { }
	public partial class ImageView : Android.Views.View { }
	public partial class ImageButton : ImageView { }
	public partial class ProgressBar : Android.Views.View { }
	public partial class FrameLayout : Android.Views.ViewGroup { }
	public partial class LinearLayout : Android.Views.ViewGroup { }
	public partial class RelativeLayout : Android.Views.ViewGroup { }
	public partial class ScrollView : FrameLayout { }
	public partial class HorizontalScrollView : FrameLayout { }
	public partial class AdapterView : Android.Views.ViewGroup { }
	public partial class AbsListView : AdapterView { }
	public partial class ListView : AbsListView { }
	public partial class GridView : AbsListView { }
	public partial class Spinner : AdapterView { }
	public partial class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter { }
	public partial class ArrayAdapter : BaseAdapter { }
	public partial interface IAdapter { }
	public partial interface IListAdapter : IAdapter { }
	public partial interface ISpinnerAdapter : IAdapter { }
}

namespace Android.Support.V4.App
{
	public partial class FragmentActivity : Android.App.Activity { }
	public partial class Fragment : Java.Lang.Object { }
	public partial class DialogFragment : Fragment { }
	public partial class FragmentManager : Java.Lang.Object { }
	public partial class FragmentTransaction : Java.Lang.Object { }
}

namespace Android.Support.V7.App
{
	public partial class AppCompatActivity : Android.Support.V4.App.FragmentActivity { }
	public partial class ActionBarActivity : AppCompatActivity { }
	public partial class AppCompatDialog : Android.App.Dialog { }
	public partial class AlertDialog : AppCompatDialog { }
}
