// Stands in for Mono.Android: Java.Lang.Class, the Java name of a bound or app type.
using System;

namespace Java.Lang
{
	public sealed partial class Class : Object
	{
		readonly Type type;

		Class (Type type)
		{
			this.type = type;
		}

		public static Class FromType (Type type)
		{
			return new Class (type);
		}

		// Android callable wrappers of app types are named "<namespace, lower case>.<Type>".
		public string Name {
			get {
				string ns = type.Namespace == null ? "" : type.Namespace.ToLowerInvariant () + ".";
				return ns + type.FullName.Substring (type.Namespace == null ? 0 : type.Namespace.Length + 1).Replace ('+', '_');
			}
		}

		public string CanonicalName {
			get { return Name; }
		}

		public string SimpleName {
			get { return type.Name; }
		}

		public override string ToString ()
		{
			return "class " + Name;
		}
	}
}
