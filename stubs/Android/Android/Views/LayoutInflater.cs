// Stands in for Mono.Android: Android.Views.LayoutInflater (reads Resources/layout/<name>.axml and builds the views by tag name).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
	public partial class LayoutInflater
	{
		static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type> (StringComparer.Ordinal);
		static readonly XNamespace A = ResourceTable.AndroidNs;

		// Set by the fragment managers: makes the fragment named in a layout's <fragment android:name> (class name, id)
		// and returns its view. Without it a <fragment> becomes an empty FrameLayout with that id.
		public static Func<Context, string, int, View> FragmentInflater;

		protected LayoutInflater (Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }

		public static LayoutInflater From (Context context)
		{
			return new LayoutInflater (context);
		}

		public static LayoutInflater FromContext (Context context)
		{
			return new LayoutInflater (context);
		}

		public virtual LayoutInflater CloneInContext (Context newContext)
		{
			return new LayoutInflater (newContext);
		}

		public View Inflate (int resource, ViewGroup root)
		{
			return Inflate (resource, root, root != null);
		}

		public View Inflate (int resource, ViewGroup root, bool attachToRoot)
		{
			if (ResourceTable.IsFramework (resource))
				return Attach (FrameworkLayouts.Create (Context, resource), null, root, attachToRoot);
			XElement element = Load (resource);
			return InflateElement (element, root, attachToRoot);
		}

		static XElement Load (int resource)
		{
			string name = ResourceTable.NameOf (resource, "layout");
			string path = ResourceTable.FindFile ("layout", name);
			if (path == null)
				throw new Resources.NotFoundException ("Layout " + name + " has no file under Resources/layout/");
			return XDocument.Load (path).Root;
		}

		View InflateElement (XElement element, ViewGroup root, bool attachToRoot)
		{
			if (element.Name.LocalName == "merge") {
				if (root == null || !attachToRoot)
					throw new InvalidOperationException ("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
				InflateChildren (element, root);
				return root;
			}
			var attrs = new XmlAttributeSet (element);
			View view = CreateFromElement (element, attrs, root);
			if (view is ViewGroup group)
				InflateChildren (element, group);
			view.DispatchFinishInflate ();
			return Attach (view, attrs, root, attachToRoot);
		}

		static View Attach (View view, IAttributeSet attrs, ViewGroup root, bool attachToRoot)
		{
			if (root == null)
				return view;
			var lp = attrs != null ? root.GenerateLayoutParams (attrs) : null;
			if (attachToRoot) {
				if (lp != null)
					root.AddView (view, lp);
				else
					root.AddView (view);
				return root;
			}
			if (lp != null)
				view.LayoutParameters = lp;
			return view;
		}

		void InflateChildren (XElement parentElement, ViewGroup parent)
		{
			foreach (var child in parentElement.Elements ()) {
				switch (child.Name.LocalName) {
				// Both are skipped, so they neither request focus nor set a tag on the parent as
				// they do on Android.
				case "requestFocus":
				case "tag":
					continue;
				case "include":
					Include (child, parent);
					continue;
				case "merge":
					throw new InvalidOperationException ("<merge /> must be the root element");
				}
				var attrs = new XmlAttributeSet (child);
				View view = CreateFromElement (child, attrs, parent);
				if (view is ViewGroup group)
					InflateChildren (child, group);
				view.DispatchFinishInflate ();
				var lp = parent.GenerateLayoutParams (attrs);
				if (view.Parent == null)
					parent.AddView (view, lp);
			}
		}

		void Include (XElement include, ViewGroup parent)
		{
			string layout = (string) include.Attribute ("layout");
			if (layout == null)
				throw new InvalidOperationException ("You must specify a layout in the include tag: <include layout=\"@layout/layoutID\" />");
			int id = ResourceTable.ResolveReference (layout);
			var element = Load (id);
			if (element.Name.LocalName == "merge") {
				InflateChildren (element, parent);
				return;
			}
			var attrs = new XmlAttributeSet (element);
			View view = CreateFromElement (element, attrs, parent);
			if (view is ViewGroup group)
				InflateChildren (element, group);
			view.DispatchFinishInflate ();
			var includeAttrs = new XmlAttributeSet (include);
			ViewGroup.LayoutParams lp;
			if (include.Attribute (A + "layout_width") != null && include.Attribute (A + "layout_height") != null)
				lp = parent.GenerateLayoutParams (includeAttrs);
			else
				lp = parent.GenerateLayoutParams (attrs);
			string incId = (string) include.Attribute (A + "id");
			if (incId != null)
				view.Id = ResourceTable.ResolveReference (incId);
			string vis = (string) include.Attribute (A + "visibility");
			if (vis != null)
				view.Visibility = ParseVisibility (vis);
			parent.AddView (view, lp);
		}

		View CreateFromElement (XElement element, XmlAttributeSet attrs, ViewGroup parent)
		{
			string tag = element.Name.LocalName;
			if (tag == "view")
				tag = (string) element.Attribute ("class") ?? throw new InvalidOperationException ("<view> without a class attribute");
			View view;
			if (tag == "fragment") {
				view = CreateFragment (element);
			} else {
				Type type = FindViewType (tag);
				view = Construct (type, attrs);
			}
			ApplyAttributes (view, element);
			return view;
		}

		View CreateFragment (XElement element)
		{
			string name = (string) element.Attribute (A + "name") ?? (string) element.Attribute ("class");
			if (name == null)
				throw new InvalidOperationException ("<fragment> without android:name");
			string idValue = (string) element.Attribute (A + "id");
			int id = idValue != null ? ResourceTable.ResolveReference (idValue) : -1;
			View view = null;
			var hook = FragmentInflater;
			if (hook != null)
				view = hook (Context, name, id);
			if (view == null)
				view = new FrameLayout (Context);
			if (id != -1 && view.Id == -1)
				view.Id = id;
			return view;
		}

		View Construct (Type type, IAttributeSet attrs)
		{
			// Falls back to a (Context) constructor; Android requires the (Context, AttributeSet)
			// one and fails without it.
			ConstructorInfo ctor = type.GetConstructor (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new [] { typeof (Context), typeof (IAttributeSet) }, null);
			try {
				if (ctor != null)
					return (View) ctor.Invoke (new object[] { Context, attrs });
				ctor = type.GetConstructor (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new [] { typeof (Context) }, null);
				if (ctor != null)
					return (View) ctor.Invoke (new object[] { Context });
			} catch (TargetInvocationException e) {
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture (e.InnerException).Throw ();
			}
			throw new InvalidOperationException ("Binary XML: view class " + type.FullName + " has no (Context, IAttributeSet) or (Context) constructor");
		}

		// Finds the C# view class for a layout tag: framework short names, java names of the support libraries,
		// and the app's own classes (Core namespace, lower-cased or md5 java packages).
		internal static Type FindViewType (string tag)
		{
			lock (typeCache) {
				Type t;
				if (typeCache.TryGetValue (tag, out t))
					return t;
				t = Lookup (tag);
				if (t == null)
					throw new InvalidOperationException ("Binary XML: Error inflating class " + tag + " (no such view class)");
				typeCache [tag] = t;
				return t;
			}
		}

		/// <summary>
		/// A dotted tag may match a view class's full name in any letter case. Failing that, it may
		/// match the only view class whose name is the tag's last segment, first in the app
		/// assembly and then across all loaded assemblies. Android needs the exact class name. Two
		/// classes sharing that simple name make the tag fail.
		/// </summary>
		static Type Lookup (string tag)
		{
			var stubs = typeof (View).Assembly;
			if (tag.IndexOf ('.') < 0) {
				foreach (var ns in new [] { "Android.Widget.", "Android.Views.", "Android.Webkit." }) {
					var t = stubs.GetType (ns + tag);
					if (t != null && typeof (View).IsAssignableFrom (t))
						return t;
				}
				return null;
			}
			var app = ResourceTable.AppAssembly;
			var assemblies = new List<Assembly> ();
			if (app != null)
				assemblies.Add (app);
			assemblies.Add (stubs);
			foreach (var asm in assemblies) {
				foreach (var t in SafeTypes (asm))
					if (typeof (View).IsAssignableFrom (t) && string.Equals (t.FullName, tag, StringComparison.OrdinalIgnoreCase))
						return t;
			}
			string simple = tag.Substring (tag.LastIndexOf ('.') + 1);
			if (app != null) {
				var found = SafeTypes (app).Where (t => typeof (View).IsAssignableFrom (t) && t.Name == simple).ToList ();
				if (found.Count == 1)
					return found [0];
			}
			var candidates = AppDomain.CurrentDomain.GetAssemblies ().SelectMany (SafeTypes).Where (t => typeof (View).IsAssignableFrom (t) && t.Name == simple).ToList ();
			return candidates.Count == 1 ? candidates [0] : null;
		}

		static IEnumerable<Type> SafeTypes (Assembly asm)
		{
			try {
				return asm.GetTypes ();
			} catch (ReflectionTypeLoadException e) {
				return e.Types.Where (t => t != null);
			}
		}

		internal static ViewStates ParseVisibility (string value)
		{
			switch (ResourceTable.Dereference (value)) {
			case "invisible": return ViewStates.Invisible;
			case "gone": return ViewStates.Gone;
			default: return ViewStates.Visible;
			}
		}

		internal static string Text (string value)
		{
			if (value == null)
				return null;
			if (value.StartsWith ("@android:string/")) {
				switch (value.Substring (16)) {
				case "ok": return "OK";
				case "cancel": return "Cancel";
				case "yes": return "Yes";
				case "no": return "No";
				default: return value.Substring (16);
				}
			}
			if (value.StartsWith ("@"))
				return ResourceTable.Dereference (value);
			return value.Replace ("\\n", "\n").Replace ("\\'", "'").Replace ("\\\"", "\"");
		}

		static bool Bool (string value)
		{
			return ResourceTable.Dereference (value) == "true";
		}

		int Dimension (string value)
		{
			return (int) Math.Round (ResourceTable.ParseDimension (value, Context.Resources.DisplayMetrics));
		}

		/// <summary>
		/// Only the attributes read below are applied, and only after construction. Theme
		/// references starting with ? are skipped for background and text color and size. On
		/// Android each view reads its own attributes in its constructor.
		/// </summary>
		void ApplyAttributes (View view, XElement element)
		{
			string v;
			if ((v = Attr (element, "id")) != null)
				view.Id = ResourceTable.ResolveReference (v);
			if ((v = Attr (element, "tag")) != null)
				view.Tag = StandIn.Boxed.Box (Text (v));
			if ((v = Attr (element, "visibility")) != null)
				view.Visibility = ParseVisibility (v);
			if ((v = Attr (element, "enabled")) != null)
				view.Enabled = Bool (v);
			if ((v = Attr (element, "clickable")) != null)
				view.Clickable = Bool (v);
			if ((v = Attr (element, "focusable")) != null)
				view.Focusable = Bool (v);
			if ((v = Attr (element, "focusableInTouchMode")) != null)
				view.FocusableInTouchMode = Bool (v);
			if ((v = Attr (element, "contentDescription")) != null)
				view.ContentDescription = Text (v);
			if ((v = Attr (element, "minHeight")) != null)
				view.SetMinimumHeight (Dimension (v));
			if ((v = Attr (element, "minWidth")) != null)
				view.SetMinimumWidth (Dimension (v));
			if ((v = Attr (element, "alpha")) != null)
				view.Alpha = float.Parse (ResourceTable.Dereference (v), System.Globalization.CultureInfo.InvariantCulture);
			if ((v = Attr (element, "background")) != null)
				SetBackground (view, v);
			string pad = Attr (element, "padding");
			if (pad != null || Attr (element, "paddingLeft") != null || Attr (element, "paddingTop") != null || Attr (element, "paddingRight") != null
				|| Attr (element, "paddingBottom") != null || Attr (element, "paddingStart") != null || Attr (element, "paddingEnd") != null
				|| Attr (element, "paddingHorizontal") != null || Attr (element, "paddingVertical") != null) {
				// Here an individual side overrides paddingHorizontal or paddingVertical, which in
				// turn override padding. On Android, padding overrides all sides, and the
				// horizontal and vertical forms override individual sides. With padding="8dp" and
				// paddingLeft="2dp" at density 3, the left padding is 6 px here and 24 px on
				// Android.
				int all = pad != null ? Dimension (pad) : 0;
				int h = Attr (element, "paddingHorizontal") is string ph ? Dimension (ph) : all;
				int vv = Attr (element, "paddingVertical") is string pv ? Dimension (pv) : all;
				// paddingStart and paddingEnd count only where paddingLeft or paddingRight is
				// absent; on Android they take precedence.
				int Side (string name, string alt, int dflt) => Attr (element, name) is string s ? Dimension (s) : alt != null && Attr (element, alt) is string s2 ? Dimension (s2) : dflt;
				view.SetPadding (Side ("paddingLeft", "paddingStart", h), Side ("paddingTop", null, vv), Side ("paddingRight", "paddingEnd", h), Side ("paddingBottom", null, vv));
			}
			if (view is TextView text)
				ApplyTextAttributes (text, element);
			if (view is ImageView image) {
				if ((v = Attr (element, "src") ?? Attr (element, "srcCompat", "http://schemas.android.com/apk/res-auto")) != null) {
					if (v.StartsWith ("#"))
						image.SetImageDrawable (new Android.Graphics.Drawables.ColorDrawable (Android.Graphics.Color.ParseColor (v)));
					else if (v != "@null")
						image.SetImageResource (ResourceTable.ResolveReference (v));
				}
				if ((v = Attr (element, "scaleType")) != null)
					image.SetScaleType (ImageView.ScaleType.FromXml (v));
				if ((v = Attr (element, "adjustViewBounds")) != null)
					image.SetAdjustViewBounds (Bool (v));
			}
			if (view is LinearLayout linear) {
				if ((v = Attr (element, "orientation")) != null)
					linear.Orientation = v == "vertical" ? Android.Widget.Orientation.Vertical : Android.Widget.Orientation.Horizontal;
				if ((v = Attr (element, "weightSum")) != null)
					linear.WeightSum = float.Parse (v, System.Globalization.CultureInfo.InvariantCulture);
				if ((v = Attr (element, "gravity")) != null)
					linear.SetGravity (ParseGravity (v));
			}
			if (view is RelativeLayout relative && (v = Attr (element, "gravity")) != null)
				relative.SetGravity (ParseGravity (v));
			if (view is ScrollView scroll && (v = Attr (element, "fillViewport")) != null)
				scroll.FillViewport = Bool (v);
			if (view is ProgressBar progress) {
				if ((v = Attr (element, "max")) != null)
					progress.Max = int.Parse (ResourceTable.Dereference (v));
				if ((v = Attr (element, "progress")) != null)
					progress.Progress = int.Parse (ResourceTable.Dereference (v));
				if ((v = Attr (element, "indeterminate")) != null)
					progress.Indeterminate = Bool (v);
			}
			if (view is AdapterView adapterView && (v = Attr (element, "entries")) != null) {
				var items = view.Resources.GetStringArray (ResourceTable.ResolveReference (v));
				var adapter = new ArrayAdapter (view.Context, view is Spinner ? Android.Resource.Layout.SimpleSpinnerItem : Android.Resource.Layout.SimpleListItem1, items.Cast<object> ().ToList ());
				if (view is Spinner spinner) {
					adapter.SetDropDownViewResource (Android.Resource.Layout.SimpleSpinnerDropDownItem);
					spinner.Adapter = adapter;
				} else if (view is AbsListView list) {
					list.Adapter = adapter;
				}
			}
			if (view is Spinner sp && (v = Attr (element, "prompt")) != null)
				sp.Prompt = Text (v);
		}

		void ApplyTextAttributes (TextView text, XElement element)
		{
			string v;
			if ((v = Attr (element, "text")) != null)
				text.Text = Text (v);
			if ((v = Attr (element, "hint")) != null)
				text.Hint = Text (v);
			if ((v = Attr (element, "textColor")) != null && !v.StartsWith ("?")) {
				if (v.StartsWith ("@color/") && ResourceTable.GetValue ("color", v.Substring (7)) == null)
					text.SetTextColor (text.Resources.GetColorStateList (ResourceTable.ResolveReference (v)));
				else
					text.SetTextColor (new Android.Graphics.Color (ResourceTable.ParseColor (v)));
			}
			// A hint color given as @color/ is dropped here, not resolved as on Android.
			if ((v = Attr (element, "textColorHint")) != null && !v.StartsWith ("?") && !v.StartsWith ("@color/"))
				text.SetHintTextColor (new Android.Graphics.Color (ResourceTable.ParseColor (v)));
			if ((v = Attr (element, "textSize")) != null && !v.StartsWith ("?"))
				text.SetTextSize (ComplexUnitType.Px, ResourceTable.ParseDimension (v, text.Resources.DisplayMetrics));
			if ((v = Attr (element, "textStyle")) != null) {
				var style = Android.Graphics.TypefaceStyle.Normal;
				if (v.Contains ("bold"))
					style |= Android.Graphics.TypefaceStyle.Bold;
				if (v.Contains ("italic"))
					style |= Android.Graphics.TypefaceStyle.Italic;
				text.SetTypeface (text.Typeface, style);
			}
			if ((v = Attr (element, "gravity")) != null)
				text.Gravity = ParseGravity (v);
			if ((v = Attr (element, "inputType")) != null)
				text.InputType = ParseInputType (v);
			if ((v = Attr (element, "password")) != null && Bool (v))
				text.TransformationMethod = Android.Text.Method.PasswordTransformationMethod.Instance;
			if ((v = Attr (element, "singleLine")) != null)
				text.SetSingleLine (Bool (v));
			if ((v = Attr (element, "lines")) != null)
				text.SetLines (int.Parse (ResourceTable.Dereference (v)));
			if ((v = Attr (element, "maxLines")) != null)
				text.SetMaxLines (int.Parse (ResourceTable.Dereference (v)));
			if ((v = Attr (element, "imeOptions")) != null)
				text.ImeOptions = ParseImeOptions (v);
			if (text is CompoundButton button && (v = Attr (element, "checked")) != null)
				button.Checked = Bool (v);
			if (text is Switch sw) {
				if ((v = Attr (element, "textOn")) != null)
					sw.TextOn = Text (v);
				if ((v = Attr (element, "textOff")) != null)
					sw.TextOff = Text (v);
			}
			if (text is ToggleButton tb) {
				if ((v = Attr (element, "textOn")) != null)
					tb.TextOn = Text (v);
				if ((v = Attr (element, "textOff")) != null)
					tb.TextOff = Text (v);
			}
		}

		void SetBackground (View view, string v)
		{
			if (v == "@null")
				view.SetBackgroundDrawable (null);
			else if (v.StartsWith ("#"))
				view.SetBackgroundColor (Android.Graphics.Color.ParseColor (v));
			else if (v.StartsWith ("?"))
				return;
			else
				view.SetBackgroundResource (ResourceTable.ResolveReference (v));
		}

		static string Attr (XElement element, string name, string ns = null)
		{
			var a = element.Attribute ((ns != null ? XNamespace.Get (ns) : A) + name);
			return a != null ? a.Value : null;
		}

		/// <summary>
		/// clip_vertical, clip_horizontal and unknown words add nothing.
		/// </summary>
		internal static GravityFlags ParseGravity (string value)
		{
			GravityFlags g = 0;
			foreach (var part in value.Split ('|')) {
				switch (part.Trim ()) {
				case "top": g |= GravityFlags.Top; break;
				case "bottom": g |= GravityFlags.Bottom; break;
				case "left": g |= GravityFlags.Left; break;
				case "right": g |= GravityFlags.Right; break;
				case "start": g |= GravityFlags.Start; break;
				case "end": g |= GravityFlags.End; break;
				case "center": g |= GravityFlags.Center; break;
				case "center_vertical": g |= GravityFlags.CenterVertical; break;
				case "center_horizontal": g |= GravityFlags.CenterHorizontal; break;
				case "fill": g |= GravityFlags.Fill; break;
				case "fill_vertical": g |= GravityFlags.FillVertical; break;
				case "fill_horizontal": g |= GravityFlags.FillHorizontal; break;
				}
			}
			return g;
		}

		static Android.Text.InputTypes ParseInputType (string value)
		{
			Android.Text.InputTypes t = 0;
			foreach (var part in value.Split ('|')) {
				switch (part.Trim ()) {
				case "none": break;
				case "text": t |= Android.Text.InputTypes.ClassText; break;
				case "textCapCharacters": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagCapCharacters; break;
				case "textCapWords": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagCapWords; break;
				case "textCapSentences": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagCapSentences; break;
				case "textMultiLine": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagMultiLine; break;
				case "textNoSuggestions": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagNoSuggestions; break;
				case "textUri": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationUri; break;
				case "textEmailAddress": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationEmailAddress; break;
				case "textPersonName": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPersonName; break;
				case "textPostalAddress": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPostalAddress; break;
				case "textPassword": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword; break;
				case "textVisiblePassword": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationVisiblePassword; break;
				case "textWebPassword": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationWebPassword; break;
				case "number": t |= Android.Text.InputTypes.ClassNumber; break;
				case "numberSigned": t |= Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagSigned; break;
				case "numberDecimal": t |= Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal; break;
				case "numberPassword": t |= Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberVariationPassword; break;
				case "phone": t |= Android.Text.InputTypes.ClassPhone; break;
				case "datetime": t |= Android.Text.InputTypes.ClassDatetime; break;
				case "date": t |= Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationDate; break;
				case "time": t |= Android.Text.InputTypes.ClassDatetime | Android.Text.InputTypes.DatetimeVariationTime; break;
				// Unknown words become ClassText; Android rejects unknown inputType values at
				// build time.
				default: t |= Android.Text.InputTypes.ClassText; break;
				}
			}
			return t;
		}

		/// <summary>
		/// Only these words are read; others, such as actionNone or flagNoEnterAction, are ignored,
		/// whereas Android maps every imeOptions value.
		/// </summary>
		static Android.Views.InputMethods.ImeAction ParseImeOptions (string value)
		{
			Android.Views.InputMethods.ImeAction a = 0;
			foreach (var part in value.Split ('|')) {
				switch (part.Trim ()) {
				case "actionGo": a |= Android.Views.InputMethods.ImeAction.Go; break;
				case "actionSearch": a |= Android.Views.InputMethods.ImeAction.Search; break;
				case "actionSend": a |= Android.Views.InputMethods.ImeAction.Send; break;
				case "actionNext": a |= Android.Views.InputMethods.ImeAction.Next; break;
				case "actionDone": a |= Android.Views.InputMethods.ImeAction.Done; break;
				case "actionPrevious": a |= Android.Views.InputMethods.ImeAction.Previous; break;
				case "flagNoExtractUi": a |= Android.Views.InputMethods.ImeAction.ImeFlagNoExtractUi; break;
				}
			}
			return a;
		}
	}

	// The attributes of one layout element, as the (Context, IAttributeSet) constructors see them.
	internal sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
	{
		readonly XElement element;
		readonly XAttribute[] attributes;

		public XmlAttributeSet (XElement element)
		{
			this.element = element;
			attributes = element.Attributes ().Where (a => !a.IsNamespaceDeclaration).ToArray ();
		}

		public int AttributeCount {
			get { return attributes.Length; }
		}

		public string GetAttributeName (int index)
		{
			return attributes [index].Name.LocalName;
		}

		public string GetAttributeValue (int index)
		{
			return attributes [index].Value;
		}

		public string GetAttributeValue (string namespaceUri, string name)
		{
			var a = namespaceUri == null ? element.Attribute (name) : element.Attribute (XNamespace.Get (namespaceUri) + name);
			return a != null ? a.Value : null;
		}

		public bool GetAttributeBooleanValue (string namespaceUri, string attribute, bool defaultValue)
		{
			string v = GetAttributeValue (namespaceUri, attribute);
			return v == null ? defaultValue : ResourceTable.Dereference (v) == "true";
		}

		public int GetAttributeIntValue (string namespaceUri, string attribute, int defaultValue)
		{
			string v = GetAttributeValue (namespaceUri, attribute);
			int i;
			return v != null && int.TryParse (ResourceTable.Dereference (v), out i) ? i : defaultValue;
		}

		public float GetAttributeFloatValue (string namespaceUri, string attribute, float defaultValue)
		{
			string v = GetAttributeValue (namespaceUri, attribute);
			float f;
			return v != null && float.TryParse (ResourceTable.Dereference (v), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : defaultValue;
		}

		public int GetAttributeResourceValue (string namespaceUri, string attribute, int defaultValue)
		{
			string v = GetAttributeValue (namespaceUri, attribute);
			int id = v != null ? ResourceTable.ResolveReference (v, false) : 0;
			return id != 0 ? id : defaultValue;
		}

		public int GetAttributeResourceValue (int index, int defaultValue)
		{
			int id = ResourceTable.ResolveReference (attributes [index].Value, false);
			return id != 0 ? id : defaultValue;
		}

		public string IdAttribute {
			get { return GetAttributeValue (ResourceTable.AndroidNs, "id"); }
		}

		public string StyleAttribute {
			get { return (string) element.Attribute ("style"); }
		}
	}
}
