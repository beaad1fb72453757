// Stands in for Mono.Android: Android.Content.Res.Resources (values/*.xml, drawables and metrics of the app).
using System;
using System.IO;
using Android.Graphics.Drawables;
using Android.Util;

namespace Android.Content.Res
{
	public partial class Resources : Java.Lang.Object
	{
		static Resources system;

		/// <summary>
		/// The configuration is kept as the given object, or a new one when null.
		/// </summary>
		public Resources (AssetManager assets, DisplayMetrics metrics, Configuration config)
		{
			Assets = assets ?? new AssetManager ();
			DisplayMetrics = metrics ?? new DisplayMetrics ();
			Configuration = config ?? new Configuration ();
		}

		public static Resources System {
			get { return system ?? (system = new Resources (null, null, null)); }
		}

		public AssetManager Assets { get; private set; }
		public DisplayMetrics DisplayMetrics { get; private set; }
		public Configuration Configuration { get; private set; }

		public Theme NewTheme ()
		{
			return new Theme (this);
		}

		public string GetString (int id)
		{
			string name = ResourceTable.NameOf (id, "string");
			string v = ResourceTable.GetValue ("string", name);
			if (v == null)
				throw new NotFoundException ("String resource " + name + " is not in Resources/values");
			return v;
		}

		public string GetString (int id, params Java.Lang.Object[] formatArgs)
		{
			return ResourceTable.JavaFormat (GetString (id), formatArgs);
		}

		public string[] GetStringArray (int id)
		{
			string name = ResourceTable.NameOf (id, "array");
			string[] v = ResourceTable.GetArray (name);
			if (v == null)
				throw new NotFoundException ("Array resource " + name + " is not in Resources/values");
			return Array.ConvertAll (v, ResourceTable.Dereference);
		}

		public Android.Graphics.Color GetColor (int id)
		{
			return new Android.Graphics.Color (ColorValue (id));
		}

		/// <summary>
		/// The theme is ignored in this stub, while Android uses it to resolve theme attributes
		/// inside color state lists.
		/// </summary>
		public Android.Graphics.Color GetColor (int id, Theme theme)
		{
			return GetColor (id);
		}

		internal static int ColorValue (int id)
		{
			string kind, name;
			if (!ResourceTable.TryGetName (id, out kind, out name))
				throw new NotFoundException ("Color resource #0x" + id.ToString ("x") + " is not in the resource table");
			if (ResourceTable.IsFramework (id))
				return ResourceTable.ParseColor ("@android:color/" + ToSnake (name));
			string v = ResourceTable.GetValue ("color", name);
			if (v != null)
				return ResourceTable.ParseColor (v);
			var list = ColorStateList.FromFile (name);
			if (list != null)
				return list.DefaultColor;
			throw new NotFoundException ("Color resource " + name + " is not in Resources/values or Resources/color");
		}

		static string ToSnake (string name)
		{
			var sb = new global::System.Text.StringBuilder ();
			foreach (char c in name) {
				if (char.IsUpper (c) && sb.Length > 0)
					sb.Append ('_');
				sb.Append (char.ToLowerInvariant (c));
			}
			return sb.ToString ();
		}

		public ColorStateList GetColorStateList (int id)
		{
			string name = ResourceTable.NameOf (id, "color");
			return ColorStateList.FromFile (name) ?? ColorStateList.ValueOf (GetColor (id));
		}

		public float GetDimension (int id)
		{
			string name = ResourceTable.NameOf (id, "dimen");
			string v = ResourceTable.GetValue ("dimen", name);
			if (v == null)
				throw new NotFoundException ("Dimension resource " + name + " is not in Resources/values");
			return ResourceTable.ParseDimension (v, DisplayMetrics);
		}

		public int GetDimensionPixelSize (int id)
		{
			float f = GetDimension (id);
			int px = (int) (f + 0.5f);
			// Negative values round toward zero here, so -2.7 gives -2 and a small negative value
			// gives 0, while Android rounds away from zero to -3 and returns -1 for a small
			// nonzero negative value.
			return px == 0 && f > 0 ? 1 : px;
		}

		public int GetDimensionPixelOffset (int id)
		{
			return (int) GetDimension (id);
		}

		public Drawable GetDrawable (int id)
		{
			return Drawable.FromResource (this, id);
		}

		/// <summary>
		/// The theme is ignored in this stub, while Android uses it to resolve theme attributes in
		/// the drawable.
		/// </summary>
		public Drawable GetDrawable (int id, Theme theme)
		{
			return GetDrawable (id);
		}

		public int GetIdentifier (string name, string defType, string defPackage)
		{
			if (string.IsNullOrEmpty (name))
				return 0;
			int colon = name.IndexOf (':');
			if (colon >= 0) {
				defPackage = name.Substring (0, colon);
				name = name.Substring (colon + 1);
			}
			int slash = name.IndexOf ('/');
			if (slash >= 0) {
				defType = name.Substring (0, slash);
				name = name.Substring (slash + 1);
			}
			if (defPackage == "android")
				return ResourceTable.GetFrameworkId (defType, name);
			return ResourceTable.GetId (defType, name);
		}

		public string GetResourceName (int resid)
		{
			return ResourceTable.ResourceName (resid);
		}

		public string GetResourceEntryName (int resid)
		{
			string kind, name;
			if (!ResourceTable.TryGetName (resid, out kind, out name))
				throw new NotFoundException ("Resource ID #0x" + resid.ToString ("x"));
			return name;
		}

		public void UpdateConfiguration (Configuration config, DisplayMetrics metrics)
		{
			if (config != null)
				Configuration = config;
			if (metrics != null)
				DisplayMetrics = metrics;
		}

		public class NotFoundException : Exception
		{
			public NotFoundException ()
			{
			}

			public NotFoundException (string message) : base (message)
			{
			}
		}

		public partial class Theme : Java.Lang.Object
		{
			readonly Resources resources;
			int style;

			internal Theme (Resources resources)
			{
				this.resources = resources;
			}

			public Resources Resources {
				get { return resources; }
			}

			/// <summary>
			/// Here the new style replaces any earlier one and force is ignored, while Android
			/// layers the style onto the theme and uses force to decide whether values already set
			/// are overwritten.
			/// </summary>
			public void ApplyStyle (int resId, bool force)
			{
				style = resId;
			}

			public void SetTo (Theme other)
			{
				style = other.style;
			}

			public bool ResolveAttribute (int resid, TypedValue outValue, bool resolveRefs)
			{
				string kind, name;
				if (!ResourceTable.TryGetName (resid, out kind, out name))
					return false;
				string value = FindItem (name);
				if (value != null) {
					int id = ResourceTable.ResolveReference (value, false);
					if (id != 0) {
						outValue.ResourceId = id;
						outValue.Data = id;
						return true;
					}
					if (value.StartsWith ("#")) {
						outValue.Data = ResourceTable.ParseColor (value);
						return true;
					}
				}
				// Any attribute whose name contains "background" resolves to the list selector
				// drawable here, while Android returns false when the theme does not define the
				// attribute.
				if (name.IndexOf ("background", StringComparison.OrdinalIgnoreCase) >= 0) {
					outValue.ResourceId = Android.Resource.Drawable.ListSelectorBackground;
					outValue.Data = outValue.ResourceId;
					return true;
				}
				return false;
			}

			string FindItem (string attr)
			{
				string styleName = null;
				if (style != 0) {
					string k;
					ResourceTable.TryGetName (style, out k, out styleName);
				}
				for (int depth = 0; styleName != null && depth < 20; depth++) {
					var e = ResourceTable.GetStyle (styleName);
					if (e == null)
						break;
					foreach (var item in e.Elements ("item")) {
						string n = (string) item.Attribute ("name");
						if (n == null)
							continue;
						int colon = n.IndexOf (':');
						if (colon >= 0)
							n = n.Substring (colon + 1);
						if (string.Equals (n.Replace ('.', '_'), attr, StringComparison.OrdinalIgnoreCase))
							return item.Value.Trim ();
					}
					string parent = (string) e.Attribute ("parent");
					if (parent == null) {
						int dot = styleName.LastIndexOfAny (new [] { '.', '_' });
						parent = dot > 0 ? styleName.Substring (0, dot) : null;
					} else if (parent.StartsWith ("@style/")) {
						parent = parent.Substring (7);
					}
					styleName = parent;
				}
				return null;
			}
		}
	}
}
