// Stands in for Mono.Android: Android.Util.IAttributeSet (the attributes of one layout XML element).
namespace Android.Util
{
	public interface IAttributeSet : Android.Runtime.IJavaObject
	{
		int AttributeCount { get; }
		string GetAttributeName (int index);
		string GetAttributeValue (int index);
		string GetAttributeValue (string namespaceUri, string name);
		bool GetAttributeBooleanValue (string namespaceUri, string attribute, bool defaultValue);
		int GetAttributeIntValue (string namespaceUri, string attribute, int defaultValue);
		float GetAttributeFloatValue (string namespaceUri, string attribute, float defaultValue);
		int GetAttributeResourceValue (string namespaceUri, string attribute, int defaultValue);
		int GetAttributeResourceValue (int index, int defaultValue);
		string IdAttribute { get; }
		/// <summary>
		/// A string here; Android gives the style's int resource id.
		/// </summary>
		string StyleAttribute { get; }
	}
}
