// Stands in for Mono.Android: Android.Graphics.Drawables (drawables keep their state; nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content.Res;

namespace Android.Graphics.Drawables
{
	public enum ShapeType
	{
		Rectangle = 0,
		Oval = 1,
		Line = 2,
		Ring = 3,
	}

	public abstract partial class Drawable : Java.Lang.Object
	{
		Rect bounds = new Rect ();

		protected Drawable ()
		{
			Alpha = 255;
		}

		// The resource this drawable was loaded from (0 when made in code).
		public int ResourceId { get; internal set; }
		public virtual int IntrinsicWidth { get { return -1; } }
		public virtual int IntrinsicHeight { get { return -1; } }
		public virtual int Alpha { get; set; }
		public ColorFilter ColorFilter { get; private set; }
		public bool IsVisible { get; private set; } = true;

		public Rect Bounds {
			get { return bounds; }
			set { bounds = value; }
		}

		public void SetBounds (int left, int top, int right, int bottom)
		{
			bounds = new Rect (left, top, right, bottom);
		}

		public void SetAlpha (int alpha)
		{
			Alpha = alpha;
		}

		public virtual void SetColorFilter (ColorFilter colorFilter)
		{
			ColorFilter = colorFilter;
		}

		public void SetColorFilter (Color color, PorterDuff.Mode mode)
		{
			SetColorFilter (new PorterDuffColorFilter (color, mode));
		}

		public void ClearColorFilter ()
		{
			ColorFilter = null;
		}

		public virtual Drawable Mutate ()
		{
			return this;
		}

		public virtual bool SetVisible (bool visible, bool restart)
		{
			bool changed = IsVisible != visible;
			IsVisible = visible;
			return changed;
		}

		/// <summary>
		/// Draw paints nothing and none of the drawables here override it; Android's drawables
		/// render themselves onto the canvas.
		/// </summary>
		public virtual void Draw (Canvas canvas)
		{
		}

		public void InvalidateSelf ()
		{
		}

		internal static Drawable FromResource (Resources res, int id)
		{
			Drawable d;
			// Framework drawables come back as transparent ColorDrawables, not the platform's own
			// artwork.
			if (ResourceTable.IsFramework (id)) {
				d = new ColorDrawable (Color.Transparent);
			} else {
				string kind, name;
				if (!ResourceTable.TryGetName (id, out kind, out name))
					throw new Resources.NotFoundException ("Drawable resource #0x" + id.ToString ("x") + " is not in the resource table");
				if (kind == "color") {
					d = new ColorDrawable (new Color (Resources.ColorValue (id)));
				} else {
					name = ResourceTable.NameOf (id, "drawable");
					string path = ResourceTable.FindDrawableFile (name);
					if (path == null)
						throw new Resources.NotFoundException ("Drawable " + name + " has no file under Resources/drawable*/");
					d = FromFile (res, path);
				}
			}
			d.ResourceId = id;
			return d;
		}

		static Drawable FromFile (Resources res, string path)
		{
			if (path.EndsWith (".9.png", StringComparison.OrdinalIgnoreCase))
				return new NinePatchDrawable (res, path);
			if (!path.EndsWith (".xml", StringComparison.OrdinalIgnoreCase))
				return new BitmapDrawable (res, path);
			return FromXml (res, XDocument.Load (path).Root);
		}

		static Drawable Ref (Resources res, string value)
		{
			if (string.IsNullOrEmpty (value))
				return null;
			if (value.StartsWith ("#"))
				return new ColorDrawable (Color.ParseColor (value));
			if (value.StartsWith ("?") || value == "@null")
				return new ColorDrawable (Color.Transparent);
			int id = ResourceTable.ResolveReference (value);
			return id == 0 ? null : FromResource (res, id);
		}

		static Drawable FromXml (Resources res, XElement root)
		{
			XNamespace a = ResourceTable.AndroidNs;
			switch (root.Name.LocalName) {
			case "selector":
				var list = new StateListDrawable ();
				foreach (var item in root.Elements ("item")) {
					// Each state attribute becomes 1 or -1 without recording which state it names;
					// Android stores the attribute id, negated for false.
					var states = item.Attributes ().Where (x => x.Name.Namespace == a && x.Name.LocalName.StartsWith ("state_")).Select (x => x.Value == "true" ? 1 : -1).ToArray ();
					var d = Ref (res, (string) item.Attribute (a + "drawable")) ?? (item.Elements ().FirstOrDefault () is XElement inner ? FromXml (res, inner) : null);
					if (d != null)
						list.AddState (states, d);
				}
				return list;
			case "layer-list":
				return new LayerDrawable (root.Elements ("item").Select (item => Ref (res, (string) item.Attribute (a + "drawable")) ?? (item.Elements ().FirstOrDefault () is XElement inner ? FromXml (res, inner) : new ColorDrawable (Color.Transparent))).ToArray ());
			case "animation-list":
				var anim = new AnimationDrawable ();
				anim.OneShot = (string) root.Attribute (a + "oneshot") == "true";
				foreach (var item in root.Elements ("item"))
					anim.AddFrame (Ref (res, (string) item.Attribute (a + "drawable")), (int?) item.Attribute (a + "duration") ?? 100);
				return anim;
			case "shape":
				var g = new GradientDrawable ();
				switch ((string) root.Attribute (a + "shape")) {
				case "oval": g.SetShape (ShapeType.Oval); break;
				case "line": g.SetShape (ShapeType.Line); break;
				case "ring": g.SetShape (ShapeType.Ring); break;
				}
				var solid = root.Element ("solid");
				if (solid != null && solid.Attribute (a + "color") != null)
					g.SetColor (ResourceTable.ParseColor ((string) solid.Attribute (a + "color")));
				return g;
			case "bitmap":
			case "nine-patch":
				return Ref (res, (string) root.Attribute (a + "src")) ?? new ColorDrawable (Color.Transparent);
			case "color":
				return new ColorDrawable (new Color (ResourceTable.ParseColor ((string) root.Attribute (a + "color") ?? "#00000000")));
			case "inset":
			case "ripple":
			case "clip":
			case "scale":
			case "rotate":
				// These wrappers return their inner drawable itself, not an inset, ripple, clip,
				// scale or rotate drawable as Android does.
				var first = root.Elements ("item").FirstOrDefault ();
				return Ref (res, (string) root.Attribute (a + "drawable")) ?? (first != null ? Ref (res, (string) first.Attribute (a + "drawable")) : null) ?? new ColorDrawable (Color.Transparent);
			default:
				return new ColorDrawable (Color.Transparent);
			}
		}
	}

	public partial class BitmapDrawable : Drawable
	{
		Bitmap bitmap;
		readonly string path;

		public BitmapDrawable ()
		{
		}

		public BitmapDrawable (Bitmap bitmap)
		{
			this.bitmap = bitmap;
		}

		public BitmapDrawable (Resources res, Bitmap bitmap)
		{
			this.bitmap = bitmap;
		}

		internal BitmapDrawable (Resources res, string path)
		{
			this.path = path;
		}

		public Bitmap Bitmap {
			get {
				if (bitmap == null && path != null)
					bitmap = BitmapFactory.DecodeFile (path);
				return bitmap;
			}
		}

		/// <summary>
		/// The bitmap's own size, with no scaling to the target density as Android applies.
		/// </summary>
		public override int IntrinsicWidth { get { return Bitmap != null ? Bitmap.Width : -1; } }
		public override int IntrinsicHeight { get { return Bitmap != null ? Bitmap.Height : -1; } }
	}

	public partial class NinePatchDrawable : Drawable
	{
		readonly Bitmap bitmap;
		readonly string path;

		public NinePatchDrawable (Resources res, Bitmap bitmap, byte[] chunk, Rect padding, string srcName)
		{
			this.bitmap = bitmap;
			Padding = padding;
		}

		/// <summary>
		/// Only the path is kept; no bitmap is decoded, so the size reads -1.
		/// </summary>
		internal NinePatchDrawable (Resources res, string path)
		{
			this.path = path;
		}

		public Rect Padding { get; private set; }

		public override int IntrinsicWidth { get { return bitmap != null ? bitmap.Width : -1; } }
		public override int IntrinsicHeight { get { return bitmap != null ? bitmap.Height : -1; } }
	}

	public partial class ColorDrawable : Drawable
	{
		public ColorDrawable ()
		{
		}

		public ColorDrawable (Color color)
		{
			Color = color;
		}

		public Color Color { get; set; }
	}

	public partial class GradientDrawable : Drawable
	{
		public GradientDrawable ()
		{
		}

		public int Color { get; private set; }
		public ShapeType Shape { get; private set; }
		public float CornerRadius { get; private set; }
		public float[] CornerRadii { get; private set; }
		public int StrokeWidth { get; private set; }
		public int StrokeColor { get; private set; }

		public void SetColor (int argb)
		{
			Color = argb;
		}

		public void SetCornerRadius (float radius)
		{
			CornerRadius = radius;
		}

		public void SetCornerRadii (float[] radii)
		{
			CornerRadii = radii;
		}

		public void SetStroke (int width, int color)
		{
			StrokeWidth = width;
			StrokeColor = color;
		}

		public void SetShape (ShapeType shape)
		{
			Shape = shape;
		}
	}

	public partial class StateListDrawable : Drawable
	{
		readonly List<KeyValuePair<int[], Drawable>> states = new List<KeyValuePair<int[], Drawable>> ();

		public StateListDrawable ()
		{
		}

		public void AddState (int[] stateSet, Drawable drawable)
		{
			states.Add (new KeyValuePair<int[], Drawable> (stateSet, drawable));
		}

		public Drawable Current {
			get {
				// No state can be set, so the first item with no true states is current; failing
				// that, the last item, where Android would show none.
				var plain = states.FirstOrDefault (s => s.Key.Length == 0 || s.Key.All (v => v < 0));
				return plain.Value ?? (states.Count > 0 ? states [states.Count - 1].Value : null);
			}
		}
	}

	public partial class LayerDrawable : Drawable
	{
		readonly Drawable[] layers;

		public LayerDrawable (Drawable[] layers)
		{
			this.layers = layers;
		}

		public int NumberOfLayers { get { return layers.Length; } }

		public Drawable GetDrawable (int index)
		{
			return layers [index];
		}
	}

	public partial class AnimationDrawable : Drawable
	{
		readonly List<KeyValuePair<Drawable, int>> frames = new List<KeyValuePair<Drawable, int>> ();

		public AnimationDrawable ()
		{
		}

		public bool OneShot { get; set; }
		public bool IsRunning { get; private set; }
		public int NumberOfFrames { get { return frames.Count; } }

		public void AddFrame (Drawable frame, int duration)
		{
			frames.Add (new KeyValuePair<Drawable, int> (frame, duration));
		}

		public Drawable GetFrame (int index)
		{
			return frames [index].Key;
		}

		public void Start ()
		{
			// No frames advance; a one-shot animation reports not running straight away, while
			// Android runs it to its last frame.
			IsRunning = !OneShot;
		}

		public void Stop ()
		{
			IsRunning = false;
		}
	}
}
