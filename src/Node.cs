/*
 * Wraps a Newtonsoft JObject as a typed content node. The properties, the string indexer and the
 * tag helpers all read and write keys of that one object, so the JSON holds the node's whole
 * persistent state apart from the in-memory Children list. Values are mostly stored as strings and
 * turned back into typed values by GetValue<T>, which handles numbers, booleans written as "1" or
 * "true", and dates written with the "u" pattern. Tags live in a nested "Tags" object whose keys
 * may carry an "I:" or "C:" prefix that the lookups look through. ToXmlElement walks the same JSON
 * and the Children recursively to build XML. Initialize must run before any accessor, because the
 * parameterless constructor leaves the JSON object null.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Android.Util;
using System.Linq;
using Java.Util;
using System.Globalization;
using System.Xml.Linq;
using System.Web;

namespace Core
{
    /// <summary>
    /// Base node type. The subclasses nested below inherit its storage and add accessors for keys
    /// specific to their kind. They can write the private _jsonObject directly because nested types
    /// may reach private members of the type that encloses them.
    /// </summary>
    public class Node : INode
    {
        /// <summary>
        /// Backing JSON for every key-based accessor. It is null until one of the Initialize
        /// overloads runs, and it is shared by reference with whoever passed it in and with any
        /// node made from this one by Copy.
        /// </summary>
        private JObject _jsonObject;
        private IDictionary<string, string> _tags;
        /// <summary>
        /// Created on the first read of Tags and reused afterwards, so each node hands out one
        /// proxy instance.
        /// </summary>
        private TagProxy _tagProxy;
        // Need this to make new instances off non-specilalized nodes.

        public Node()
        {
        }

        /// <summary>
        /// Starts the node with an empty JSON object. Unlike the other overload it writes no IsTemp
        /// key, so IsTemp reads as false through the missing-key default of GetValue.
        /// </summary>
        public void Initialize()
        {
            _jsonObject = new JObject();
        }

        /// <summary>
        /// Adopts the caller's JObject by reference, so later writes through this node show up in
        /// that object and the other way round. Setting IsTemp here writes "false" under "IsTemp"
        /// in the adopted object, overwriting any earlier value.
        /// </summary>
        public void Initialize(JObject obj)
        {
            _jsonObject = (JObject) obj;
            IsTemp = false;
        }

        public INode Copy()
        {
            // MemberwiseClone copies field references, so the clone starts with the same JObject,
            // TagProxy and Children as this node.
            INode copiedFrom = (INode) this.MemberwiseClone();
            // Captured before Initialize runs because both nodes share one JObject. Initialize
            // writes IsTemp false into that object, which would also change the value this node
            // reports.
            bool isTemp = IsTemp;
            copiedFrom.Initialize(_jsonObject);
            // Restores the saved flag into the shared object. Without this step, both the original
            // and the copy would report IsTemp false after copying.
            copiedFrom.IsTemp = isTemp;
            // Rewrites the same value into the shared "IsTicket" key. The setter also logs a
            // "Ticket flagged" line every time Copy runs.
            copiedFrom.IsVoucher = IsVoucher;
            return copiedFrom;
        }

        // Makes a new node object without a reference to a specific MemberWise clonedObject
        public INode JSONCopy()
        {
            // Builds a new JObject from the current one and hands it to NodeFactory.GetNode, so
            // the result does not share this node's backing object. Children live outside the JSON
            // and are not carried over.
            INode copiedFrom = NodeFactory.GetNode(new JObject(_jsonObject));
            // Set after the factory call, so these two flags match the source whatever the
            // returned node's JSON held before.
            copiedFrom.IsTemp = IsTemp;
            copiedFrom.IsVoucher = IsVoucher;
            return copiedFrom;
        }

        /// <summary>
        /// Returns a copy of the JSON in which each '.' in a tag key is replaced by '_', so "a.b.c"
        /// becomes "a_b_c"; values are carried over unchanged. A node without a Tags object still
        /// gets an empty "Tags" object in the result. Two keys that differ only by '.' versus '_'
        /// collapse into one entry, and the later key in enumeration order wins.
        /// </summary>
        public JObject ToSafeJSONObject()
        {
            // Working on a new JObject keeps the Tags replacement further down away from the
            // node's own backing object.
            JObject safeObject = new JObject(this.ToJsonObject());
            JObject tagDict = safeObject["Tags"] as JObject;
            if (tagDict == null) {
                tagDict = new JObject();
            }
            JObject safeTags = new JObject();
			foreach (string key in tagDict.Keys()) 
			{
				safeTags[key.Replace('.', '_')] = tagDict[key];
			}
            safeObject["Tags"] = safeTags;
            return safeObject;
        }

        /// <summary>
        /// Reads a top-level key as text. Double quotes are trimmed from both ends of the token's
        /// ToString output, so a number such as 5 comes back as "5" and a nested object or array
        /// comes back as its JSON text. A missing key yields an empty string, never null. The
        /// setter stores the given string.
        /// </summary>
        public string this [string Key] {
            get {
                if ((_jsonObject.ContainsKey(Key))) {
                    return _jsonObject[Key].ToString().Trim(new char[]{'"'});
                } else {
                    return string.Empty;
                }
            }
            set {
                _jsonObject[Key] = value;
            }
        }


        /// <summary>
        /// Determines if the tag value is true, represented as a "1"
        /// </summary>
        /// <returns><c>true</c>, if tag value is true, false otherwise.</returns>
        /// <param name="Key">Key.</param>
        public bool TagValueIsTrue(string Key)
        {
            // Only the exact text "1" counts as true, so a tag holding "true" returns false.
            // HasTag runs first, which makes a missing or blank tag return false before GetTag is
            // called.
            if (HasTag(Key) && GetTag(Key) == "1") {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Convinience method that converts a string value to a specific type.
        /// Nice when getting numeric and date values.
        /// </summary>
        /// <param name="Key">Key.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public T GetValue<T>(string Key)
        {
            // A missing key yields default(T): 0 for numbers, false for bool, DateTime.MinValue
            // for DateTime and null for string. For strings this differs from the indexer, which
            // returns an empty string.
            if ((!_jsonObject.ContainsKey(Key))) {
                return default(T);
            } else {
                string strVal = null;
                // Booleans accept both parseable text such as "true" or "False" and the digit
                // form. Text that bool.TryParse rejects becomes "true" only when it is exactly
                // "1", so "0", "" and "yes" all end up false.
                if (typeof(T) == typeof(bool)) {
                    strVal = _jsonObject[Key].ToString().Trim(new char[]{'"'});
                    bool newBool = false;
                    if ((!bool.TryParse(strVal, out newBool))) {
                        strVal = (strVal == "1") ? "true" : "false";
                    }
                } else {
                    if (typeof(T) == typeof(DateTime)) {
                        // The nullable cast lets Newtonsoft convert a stored date or date text
                        // directly. A JSON null gives no value and falls through to the
                        // ToUTCDateTime extension applied to the trimmed text.
                        if (((DateTime?)_jsonObject[Key]).HasValue) {
                            DateTime dtime = (DateTime)_jsonObject[Key];
                            T dtVal = (T)Convert.ChangeType(dtime, typeof(T), CultureInfo.InvariantCulture);
                            return dtVal;
                        } else {
                            var dt = (_jsonObject[Key]).ToString().Trim(new char[]{'"'}).ToUTCDateTime();
                            return (T)Convert.ChangeType(dt, typeof(T), CultureInfo.InvariantCulture);
                        }
                    } else {
                        if (typeof(T) == typeof(double)) {
                            // Uses Newtonsoft's explicit double conversion, which also accepts
                            // numeric strings and parses them with the invariant culture. The
                            // double setters in this file write with the invariant culture, so
                            // "51.5" reads back as 51.5 whatever the device locale.
                            double num = ((double)_jsonObject[Key]);
                            T numVal = (T)Convert.ChangeType(num, typeof(T), CultureInfo.InvariantCulture);
                            return numVal;
                        } else {
                            strVal = (_jsonObject[Key]).ToString().Trim(new char[]{'"'});
                        }
                    }
                }
                // Every other type, along with the prepared boolean text, goes through
                // Convert.ChangeType with the invariant culture. For example, TTL stored as "300"
                // becomes int 300, while text that is not valid for T makes ChangeType throw.
                T val = (T)Convert.ChangeType(strVal, typeof(T), CultureInfo.InvariantCulture);
                return val;

            }
        }

        /// <summary>
        /// Returns the live backing object, not a copy, so changes made to it change the node.
        /// </summary>
        public JObject ToJsonObject()
        {
            return _jsonObject;
        }

        public string ToXml()
        {
            // URL-encodes the XML text so it can travel as a query or form value.
            return HttpUtility.UrlEncode(this.ToXmlElement().ToString());
        }

        public XElement ToXmlElement()
        {
            // Lists the keys that are written as attributes or handled separately below. It also
            // holds bookkeeping keys such as TimeStamp, CacheExpires, ParentID and
            // AncestorIDArray, which are left out of the XML altogether.
            List<string> listExclude = new List<string>{ "Type","ID","OriginalID","AliasUri","AliasMode","AliasContext",
                "SortOrder","TTL","TimeStamp","CacheExpires","CommonChildType","Tags","AncestorIDArray",
                "ParentID"};

            var xmlNode = new XElement("Node");

            // Type, ID, SortOrder and TTL are always written. A node without SortOrder or TTL
            // still gets "0" for them, from the GetValue default.
            xmlNode.SetAttributeValue("Type", this.Type);
            xmlNode.SetAttributeValue("ID", this.ID);
            xmlNode.SetAttributeValue("SortOrder", this.SortOrder.ToString());
            xmlNode.SetAttributeValue("TTL", this.TTL.ToString());

            // OriginalID and the three alias attributes appear only when they hold non-blank text.
            if(!string.IsNullOrWhiteSpace(this.OriginalID))
                xmlNode.SetAttributeValue("OriginalID", this.OriginalID);
            if(!string.IsNullOrWhiteSpace(this.AliasUri))
                xmlNode.SetAttributeValue("AliasUri", this.AliasUri);
            if(!string.IsNullOrWhiteSpace(this.AliasMode))
                xmlNode.SetAttributeValue("AliasMode", this.AliasMode);
            if(!string.IsNullOrWhiteSpace(this.AliasContext))
                xmlNode.SetAttributeValue("AliasContext", this.AliasContext);

            // set node
            _jsonObject.Keys().Where(key => !listExclude.Contains(key)).ForEach(key =>
            {
                // Each remaining top-level key becomes a child element named after the key and
                // holding the indexer's trimmed text, so nested JSON objects appear as their JSON
                // text.
                xmlNode.SetElementValue(key, this[key]);
            });

            // set children
            if (this.Children != null && this.Children.Count() > 0)
            {
                // Children are converted recursively, and each child produces its own Node element
                // with its own children and tags.
                var children = Children.Select(n => n.ToXmlElement());
                var xmlNodeChildren = new XElement("Children");
                xmlNodeChildren.Add(children);
                xmlNode.Add(xmlNodeChildren);
            }

            // set tags
            JObject jTags = _jsonObject["Tags"] as JObject;
            // The IDictionary view supplies Count and key/value pairs. A Tags value that is not an
            // object makes the cast above null, which skips this block.
            IDictionary<string, JToken> dTags = jTags;
            if (dTags != null && dTags.Count > 0)
            {
                XElement xmlTags = new XElement("Tags");
                dTags.ForEach(tag =>
                {
                    XElement xmlTag = new XElement("Tag");
                    // Replace removes every "I:" and "C:" in the key, not only a leading prefix.
                    // So "I:size" becomes "size", and the XML does not record which prefix a tag
                    // had.
                    xmlTag.SetAttributeValue("key", tag.Key.Replace("I:","").Replace("C:",""));
                    xmlTag.SetValue(tag.Value.ToString());
                    xmlTags.Add(xmlTag);
                });
                xmlNode.Add(xmlTags);
            }

            return xmlNode;
        }

        /// <summary>
        /// The named properties below are thin wrappers over the indexer and _jsonObject. A getter
        /// on an absent key returns an empty string, and a setter creates the key.
        /// </summary>
        public string ID {
            get {
                return this ["ID"];
            }
            set {
                _jsonObject ["ID"] = value;
            }
        }

        public string OriginalID {
            get {
                return this ["OriginalID"];
            }
            set {
                _jsonObject ["OriginalID"] = value;
            }
        }

        public string ParentID {
            get {
                return this ["ParentID"];
            }
            set {
                _jsonObject ["ParentID"] = value;
            }
        }

        public string CommonChildType {
            get {
                return this ["CommonChildType"];
            }
            set {
                _jsonObject ["CommonChildType"] = value;
            }
        }

        /// <summary>
        /// Reads the AncestorIDArray JSON array into a new list on every call. A missing key, or a
        /// value that is not an array, yields an empty list.
        /// </summary>
        public List<string> AncestorIDs {
            get {
                JArray aryAncestors = _jsonObject ["AncestorIDArray"] as JArray;
                return (aryAncestors == null) ? new List<string>() : aryAncestors.Select(val => (string)val).ToList();
            }
            // Replaces the whole array. Changes to a list obtained from the getter therefore
            // persist only once that list is assigned back, as RemoveAncestorID does.
            set {
                JArray arrayJson = new JArray();
                value.ForEach(val => arrayJson.Add(val));
                _jsonObject ["AncestorIDArray"] = arrayJson;
            }
        }

        /// <summary>
        /// Stored as decimal text and read back through GetValue&lt;int&gt;, so a missing key reads
        /// as 0.
        /// </summary>
        public int TTL {
            get {
                return GetValue<int>("TTL");
            }
            set {
                _jsonObject["TTL"] = value.ToString();
            }
        }

        /// <summary>
        /// The getter passes the parsed value through ToUniversalTime. The setter writes the
        /// universal sortable "u" pattern as text, which the date branch of GetValue converts back.
        /// </summary>
        public DateTime CacheExpires {
            get {
                var dt = GetValue<DateTime>("CacheExpires");
                return dt.ToUniversalTime();
            }
            set {
                _jsonObject["CacheExpires"] = value.ToString("u");
            }
        }

        /// <summary>
        /// Uses the same "u" text storage as CacheExpires, but the getter returns the parsed value
        /// without a ToUniversalTime step.
        /// </summary>
        public DateTime TimeStamp {
            get {
                return GetValue<DateTime>("TimeStamp");
            }
            set {
                _jsonObject["TimeStamp"] = value.ToString("u");
            }
        }

        public int SortOrder {
            get {
                return GetValue<int>("SortOrder");
            }
            set {
                _jsonObject["SortOrder"] = value.ToString();
            }
        }

        public string AliasUri {
            get {
                return this ["AliasUri"];
            }
            set {
                _jsonObject["AliasUri"] = value;
            }
        }

        public string AliasMode {
            get {
                return this ["AliasMode"];
            }
            set {
                _jsonObject["AliasMode"] = value;
            }
        }

        public string AliasContext {
            get {
                return this ["AliasContext"];
            }
            set {
                _jsonObject["AliasContext"] = value;
            }
        }

        public string TreeMode {
            get {
                return this ["TreeMode"];
            }
            set {
                _jsonObject["TreeMode"] = value;
            }
        }

        public string Name {
            get { return this["Name"]; }
            set { this["Name"] = value; }
        }

        public string Type {
            get { return this["Type"]; }
            set { this["Type"] = value; }
        }

        public string Subtitle {
            get { return this["Subtitle"]; }
            set { this["Subtitle"] = value; }
        }

        public string Desc {
            get { return this["Desc"]; }
            set { this["Desc"] = value; }
        }

        public string URLRef {
            get { return this["URLRef"]; }
            set { this["URLRef"] = value; }
        }

        /// <summary>
        /// Stored as the strings "true" or "false", which GetValue&lt;bool&gt; reads through
        /// bool.TryParse. A missing key reads as false.
        /// </summary>
        public bool IsTemp {
            get { return GetValue<bool>("IsTemp"); }
            set { _jsonObject ["IsTemp"] = value ? "true" : "false"; }
        }

        /// <summary>
        /// Backed by the "IsTicket" key rather than a key with the property's own name. Every
        /// assignment also logs the node's Name.
        /// </summary>
        public bool IsVoucher {
            get { return GetValue<bool>("IsTicket"); }
            set {
                _jsonObject ["IsTicket"] = value ? "true" : "false";
                Utilities.ConsoleLog ("Ticket flagged: " + Name);
            }
        }

        /// <summary>
        /// Lazily creates a single TagProxy for this node. A Copy made after this point shares the
        /// same proxy instance, because MemberwiseClone copies the field.
        /// </summary>
        public TagProxy Tags {
            get {
                if (_tagProxy == null) {
                    _tagProxy = new TagProxy (this);
                }
                return _tagProxy;
            }
        }

        /// <summary>
        /// Looks up the plain key first, then the key with an "I:" prefix, then with a "C:" prefix,
        /// and returns the first match's text. With tags {"I:size": "3"}, GetTag("size") returns
        /// "3". Returns null when there are no tags or none of the three keys exists.
        /// </summary>
        public string GetTag(string Key)
        {
            // This guard keeps dTags from being null below, since a missing Tags object would make
            // the as-cast yield null.
            if (!HasTags ()) {
                return null;
            }
            JObject tags = _jsonObject ["Tags"] as JObject;
            IDictionary<string, JToken> dTags = tags;
            JToken val;
            if (dTags.TryGetValue(Key, out val))
            {
                return val.ToString();
            }
            if (dTags.TryGetValue("I:" + Key, out val))
            {
                return val.ToString();
            }
            if (dTags.TryGetValue("C:" + Key, out val))
            {
                return val.ToString();
            }
            return null;
        }

        /// <summary>
        /// Performs the same lookup as GetTag but turns null into an empty string, for callers that
        /// concatenate or compare.
        /// </summary>
        public string GetTagOrDefault (string Key)
        {
            string tag = GetTag (Key);
            return tag == null ? string.Empty : tag;
        }

        /// <summary>
        /// Builds a fresh dictionary keyed by unprefixed names, so edits to it do not touch the
        /// node. A node without a Tags object gets an empty dictionary.
        /// </summary>
        public IDictionary<string,string> GetAllTags ()
        {
            JObject tags = _jsonObject ["Tags"] as JObject;
            if (tags == null) {
                return new Dictionary<string,string> ();
            }
            var dictTags = new Dictionary<string,string> ();
            tags.Properties ().ForEach (prop => 
            {
                string propName = prop.Name;
                // Any key whose second character is ':' loses its first two characters. So
                // "I:size" and "C:size" both land on "size", and the later property overwrites the
                // earlier one in the result.
                if(propName[1] == ':')
                    propName = propName.Substring(2);
                dictTags[propName] = prop.Value.ToString ();
            }
            );
            return dictTags;
        }

        /// <summary>
        /// Writes the key exactly as passed, with no prefix, and creates the Tags object on first
        /// use. If the tags already hold "I:size", SetTag("size", "4") adds a separate "size"
        /// entry, which GetTag then finds first.
        /// </summary>
        public void SetTag(string Key, string Value)
        {
            // The explicit cast yields null when no Tags key exists, which the branch below
            // handles.
            var tags = (IDictionary<string,JToken>)_jsonObject ["Tags"];
            if (tags == null) {
                JObject newTags = new JObject ();
                _jsonObject ["Tags"] = newTags;
                tags = newTags;
            }
            tags [Key] = Value;
        }

        /// <summary>
        /// Returns true only when some tag key, after dropping any two-character prefix ending in
        /// ':', equals Key and that tag's value text is not blank. The first matching key in the
        /// object's property order decides.
        /// </summary>
        public bool HasTag(string Key)
        {
            if (_jsonObject ["Tags"] == null) {
                return false;
            }

            var objTags = (IDictionary<string,JToken>)_jsonObject ["Tags"];
            var mKey = objTags.Keys.FirstOrDefault (k => 
            {
                if(k[1] == ':') k = k.Substring(2);
                return k == Key;
            });

            // An empty or whitespace value counts as absent, so TagValueIsTrue treats a blank tag
            // the same as a missing one.
            return (mKey != null && !string.IsNullOrWhiteSpace (objTags [mKey].ToString ()));
        }

        /// <summary>
        /// True when a Tags object exists and has at least one entry, blank values included.
        /// </summary>
        public bool HasTags()
        {
            if (_jsonObject ["Tags"] == null) {
                return false;
            }
            return ((JObject)_jsonObject ["Tags"]).Count > 0;
        }

        /// <summary>
        /// Goes through the AncestorIDs getter and setter because the getter returns a detached
        /// list. List.Remove drops only the first occurrence of ID, and the setter rewrites the
        /// array even when nothing was removed.
        /// </summary>
        public void RemoveAncestorID(string ID)
        {
            // For removing a node's id from the AncestorIDs list.
            var ancs = this.AncestorIDs;
            ancs.Remove(ID);
            this.AncestorIDs = ancs;
        }

        /// <summary>
        /// Kept only in memory, outside the JSON. JSONCopy does not carry it, Copy shares the same
        /// sequence, and ToXmlElement is the only member here that reads it.
        /// </summary>
        public IEnumerable<INode> Children { get; set; } = null;

        public class Group : Node
        {
        }

        public class Container : Node
        {
            public class Tabs : Node
            {
            }
            public class MapListingNavigator : Node
            {

            }
        }

        public class Iterator : Node
        {
            /// <summary>
            /// Defaults to IteratorType.Tags when the key is missing or empty. Otherwise Enum.Parse
            /// matches the stored member name case-sensitively and throws on a name it does not
            /// know. The setter stores the enum member's name.
            /// </summary>
            public IteratorType IteratorType
            {
                get
                {
                    return string.IsNullOrEmpty(this["IteratorType"]) ?
                        IteratorType.Tags : (IteratorType)Enum.Parse(typeof(IteratorType), this["IteratorType"]);
                }
                set
                {
                    _jsonObject["IteratorType"] = value.ToString();
                }
            }
        }

        public class Layout : Node
        {
            public class Row : Node
            {
            }
        }

        public class Link : Node
        {
            public string Uri {
                get { return this["Uri"]; }
                set { _jsonObject["Uri"] = value; }
            }
        }

        public class QueryResult : Node
        {
            public class FurtherResultsAvailable : Node
            {
            }
        }

        public class Internal : Node
        {
            /// <summary>
            /// Carries diagnostic fields as plain string keys, each read through the indexer, so an
            /// absent field reads as an empty string.
            /// </summary>
            public class Error : Node
            {
                public string StackTrace {
                    get { return this["StackTrace"]; }
                    set { _jsonObject["StackTrace"] = value; }
                }

                public string Category {
                    get { return this["Category"]; }
                    set { _jsonObject["Category"] = value; }
                }

                public string EndpointIP {
                    get { return this["EndpointIP"]; }
                    set { _jsonObject["EndpointIP"] = value; }
                }

                public string UserID {
                    get { return this["UserID"]; }
                    set { _jsonObject["UserID"] = value; }
                }

                public string BinaryVersion {
                    get { return this["BinaryVersion"]; }
                    set { _jsonObject["BinaryVersion"] = value; }
                }

                public string BinaryName {
                    get { return this["BinaryName"]; }
                    set { _jsonObject["BinaryName"] = value; }
                }

                public string OS {
                    get { return this["OS"]; }
                    set { _jsonObject["OS"] = value; }
                }

                public string RequestID {
                    get { return this["RequestID"]; }
                    set { _jsonObject["RequestID"] = value; }
                }

                public string ServerID {
                    get { return this["ServerID"]; }
                    set { _jsonObject["ServerID"] = value; }
                }
            }

            public class SimpleResponse : Node
            {
            }

            public class SimpleRequest : Node
            {
            }

            public class AuthenticationRequiredError : Node
            {
            }

            public class Subscribers : Node
            {
                public class Subscriber : Node
                {
                }
            }

            public class User : Node
            {
                public string Email {
                    get { return this["Email"]; }
                    set { _jsonObject["Email"] = value; }
                }

                /// <summary>
                /// Stored as "1" or "0". GetValue&lt;bool&gt; maps "1" to true because
                /// bool.TryParse rejects it and the digit rule takes over.
                /// </summary>
                public bool Approved {
                    get { return GetValue<bool>("Approved"); }
                    set { _jsonObject["Approved"] = value ? "1" : "0"; }
                }

                public bool Blocked {
                    get { return GetValue<bool>("Blocked"); }
                    set { _jsonObject["Blocked"] = value ? "1" : "0"; }
                }

                public DateTime Created {
                    get { return GetValue<DateTime>("Created"); }
                    set { _jsonObject["Created"] = value.ToString("u"); }
                }

                public string AuthToken {
                    get { return this["AuthToken"]; }
                    set { _jsonObject["AuthToken"] = value; }
                }

                public DateTime AuthTokenExpiry {
                    get { return GetValue<DateTime>("AuthTokenExpiry"); }
                    set { _jsonObject["AuthTokenExpiry"] = value.ToString("u"); }
                }

                public string ContentRoot {
                    get { return this["ContentRoot"]; }
                    set { _jsonObject["ContentRoot"] = value; }
                }

                /// <summary>
                /// Stored as one pipe-joined string, so ["a", "b"] becomes "a|b". A missing key
                /// reads as an array holding one empty string, because the indexer returns "" and
                /// splitting that yields [""].
                /// </summary>
                public string[] GroupMemberships {
                    get { return this["GroupMemberships"].Split('|'); }
                    set { _jsonObject["GroupMemberships"] = string.Join("|", value); }
                }
            }

            public class RIT : Node
            {
            }
        }

        public class Task : Node
        {
        }

        public class Kanban : Node
        {
            public class Task : Node
            {
            }
            public class Column : Node
            {
            }
        }

        public class Tag : Node
        {
            public string Value
            {
                get { return this["Value"]; }
                set { _jsonObject["Value"] = value; }
            }
        }

        public class Data : Node
        {
            public class Dictionary : Node
            {

                public class KeyValuePair : Node
                {
                    public string Value
                    {
                        get { return this["Value"]; }
                        set { _jsonObject["Value"] = value; }
                    }
                }

            }

            public class TimeSeries : Node
            {
                public class TimeSeriesPoint : Node
                {
                    public string Value
                    {
                        get { return this["Value"]; }
                        set { _jsonObject["Value"] = value; }
                    }
                }
            }
        }

        public class NewsFeed : Node
        {
            public class NewsItem : Node
            {
                public DateTime Published
                {
                    get { return GetValue<DateTime>("Published"); }
                    set { _jsonObject["Published"] = value.ToString("u"); }
                }

                public string Author
                {
                    get { return this["Author"]; }
                    set { _jsonObject["Author"] = value; }
                }

                public string SourcePublication
                {
                    get { return this["SourcePublication"]; }
                    set { _jsonObject["SourcePublication"] = value; }
                }
            }
        }

        /// <summary>
        /// Image, Video and Audio inherit Uri from Media. Each of them declares its own SizeX,
        /// SizeY or Duration over the same key names.
        /// </summary>
        public class Media : Node
        {
            public string Uri {
                get { return this["Uri"]; }
                set { _jsonObject["Uri"] = value; }
            }

            public class Image : Media
            {
                public int SizeX {
                    get { return GetValue<int>("SizeX"); }
                    set { _jsonObject["SizeX"] = value.ToString(); }
                }

                public int SizeY {
                    get { return GetValue<int>("SizeY"); }
                    set { _jsonObject["SizeY"] = value.ToString(); }
                }

                public string LinkUri {
                    get { return this["LinkUri"]; }
                    set { _jsonObject["LinkUri"] = value; }
                }

                public string AlternateUri {
                    get { return this["AlternateUri"]; }
                    set { _jsonObject["AlternateUri"] = value; }
                }
            }

            public class Video : Media
            {
                public int SizeX {
                    get { return GetValue<int>("SizeX"); }
                    set { _jsonObject["SizeX"] = value.ToString(); }
                }

                public int SizeY {
                    get { return GetValue<int>("SizeY"); }
                    set { _jsonObject["SizeY"] = value.ToString(); }
                }

                public int Duration {
                    get { return GetValue<int>("Duration"); }
                    set { _jsonObject["Duration"] = value.ToString(); }
                }


            }

            public class Audio : Media
            {
                public int Duration {
                    get { return GetValue<int>("Duration"); }
                    set { _jsonObject["Duration"] = value.ToString(); }
                }
            }
        }

        /// <summary>
        /// Latitude and longitude are written with the invariant culture, so the decimal point
        /// survives any device locale and matches the invariant parse in GetValue&lt;double&gt;.
        /// </summary>
        public class GeoTag : Node
        {
            public double Lat {
                get { return GetValue<double>("Lat"); }
                set { _jsonObject["Lat"] = value.ToString(CultureInfo.InvariantCulture); }
            }

            public double Long {
                get { return GetValue<double>("Long"); }
                set { _jsonObject["Long"] = value.ToString(CultureInfo.InvariantCulture); }
            }
        }

        public class MultiMap : Node
        {

        }

        public class Orderable : Node
        {
            public class Purchaseable : Orderable
            {
                public double Price {
                    get { return GetValue<double>("Price"); }
                    set { _jsonObject["Price"] = value.ToString(CultureInfo.InvariantCulture); }
                }
            }

            public class Option : Node
            {
                public int MaximumChoices {
                    get { return GetValue<int>("MaximumChoices"); }
                    set { _jsonObject["MaximumChoices"] = value.ToString(); }
                }

                public int MinimumChoices {
                    get { return GetValue<int>("MinimumChoices"); }
                    set { _jsonObject["MinimumChoices"] = value.ToString(); }
                }
            }
        }

        public class Chatroom : Node
        {
            public class ChatMessage : Node
            {
                public string UserID {
                    get { return this["UserID"]; }
                    set { _jsonObject["UserID"] = value; }
                }

                public string UserNickname {
                    get { return this["UserNickname"]; }
                    set { _jsonObject["UserNickname"] = value; }
                }

                public string ChatroomID {
                    get { return this["ChatroomID"]; }
                    set { _jsonObject["ChatroomID"] = value; }
                }

                /// <summary>
                /// The setter stores a JSON boolean rather than text. Its ToString gives "True" or
                /// "False", which GetValue&lt;bool&gt; parses directly.
                /// </summary>
                public bool Redacted {
                    get { return GetValue<bool>("Redacted"); }
                    set { _jsonObject["Redacted"] = value; }
                }

                public string InReplyToID {
                    get { return this["InReplyToID"]; }
                    set { _jsonObject["InReplyToID"] = value; }
                }
            }
        }

        /// <summary>
        /// Form control nodes follow one accessor pattern: strings go through the indexer, and
        /// numbers and flags go through GetValue&lt;T&gt;.
        /// </summary>
        public class FormControls : Node
        {
            public class Label : Node
            {
            }

            public class TextBox : Node
            {
                public string Value {
                    get { return this["Value"]; }
                    set { _jsonObject["Value"] = value; }
                }

                public string ValidationRegex {
                    get { return this["ValidationRegex"]; }
                    set { _jsonObject["ValidationRegex"] = value; }
                }

                public string StringType {
                    get { return this["StringType"]; }
                    set { _jsonObject["StringType"] = value; }
                }

                /// <summary>
                /// Stored as a JSON boolean like Redacted and read back through the bool.TryParse
                /// path. A missing key reads as false.
                /// </summary>
                public bool ReadOnly
                {
                    get { return GetValue<bool>("ReadOnly"); }
                    set { _jsonObject["ReadOnly"] = value; } 
                }

                public int Lines {
                    get { return GetValue<int>("Lines"); }
                    set { _jsonObject["Lines"] = value.ToString(); }
                }

                public bool Password {
                    get { return GetValue<bool>("Password"); }
                    set { _jsonObject["Password"] = value; }
                }
            }

            public class ImagePicker : Node
            {
                public int Quality {
                    get { return GetValue<int>("Quality"); }
                    set { _jsonObject["Quality"] = value.ToString(); }
                }

                public int MaxWidth {
                    get { return GetValue<int>("MaxWidth"); }
                    set { _jsonObject["MaxWidth"] = value.ToString(); }
                }

                public int MaxHeight {
                    get { return GetValue<int>("MaxHeight"); }
                    set { _jsonObject["MaxHeight"] = value.ToString(); }
                }

                public bool Crop {
                    get { return GetValue<bool>("Crop"); }
                    set { _jsonObject["Crop"] = value; }
                }

                /// <summary>
                /// GetValue&lt;string&gt; returns null for a missing key, unlike the indexer-based
                /// accessors, which return an empty string.
                /// </summary>
                public string Source {
                    get { return GetValue<string>("Source"); }
                    set { _jsonObject ["Source"] = value.ToString(); }
                }

                public string Value
                {
                    get { return GetValue<string>("Value"); }
                    set { _jsonObject["Value"] = value.ToString(); }
                }
            }

            public class BarcodePicker : Node
            {
                public string TargetUri {
                    get { return this["TargetUri"]; }
                    set { _jsonObject["TargetUri"] = value; }
                }

                public string Formats {
                    get { return this["Formats"]; }
                    set { _jsonObject["Formats"] = value; }
                }
            }
            public class PaymentCardPicker : Node {
                public string TargetUri {
                    get { return this["TargetUri"]; }
                    set { _jsonObject["TargetUri"]=value; }
                }
            }

            public class ListBox : Node
            {
                public string Value {
                    get { return this["Value"]; }
                    set { _jsonObject["Value"] = value; }
                }
            }

            public class DateTimePicker : Node
            {
                public string PickerType {
                    get { return this["PickerType"]; }
                    set { _jsonObject["PickerType"] = value; }
                }

                /// <summary>
                /// Each date is stored as "u" text and returned after ToUniversalTime. A missing
                /// key reads as DateTime.MinValue before that conversion.
                /// </summary>
                public DateTime MinValue {
                    get { return GetValue<DateTime>("MinValue").ToUniversalTime(); }
                    set { _jsonObject["MinValue"] = value.ToString("u"); }
                }

                public DateTime MaxValue {
                    get { return GetValue<DateTime>("MaxValue").ToUniversalTime(); }
                    set { _jsonObject["MaxValue"] = value.ToString("u"); }
                }

                public DateTime Value {
                    get { return GetValue<DateTime>("Value").ToUniversalTime(); }
                    set { _jsonObject["Value"] = value.ToString("u"); }
                }
            }

            public class Toggle : Node
            {
                public bool State {
                    get { return GetValue<bool>("State"); }
                    set { _jsonObject["State"] = value; }
                }

                public string OnValue {
                    get { return this["OnValue"]; }
                    set { _jsonObject["OnValue"] = value; }
                }

                public string OffValue {
                    get { return this["OffValue"]; }
                    set { _jsonObject["OffValue"] = value; }
                }
            }

            public class ImageToggle : Node
            {
                public bool State {
                    get { return GetValue<bool>("State"); }
                    set { _jsonObject["State"] = value; }
                }

                public string OnValue {
                    get { return this["OnValue"]; }
                    set { _jsonObject["OnValue"] = value; }
                }

                public string OffValue {
                    get { return this["OffValue"]; }
                    set { _jsonObject["OffValue"] = value; }
                }

                public string OnImageUri {
                    get { return this["OnImageUri"]; }
                    set { _jsonObject["OnImageUri"] = value; }
                }

                public string OffImageUri {
                    get { return this["OffImageUri"]; }
                    set { _jsonObject["OffImageUri"] = value; }
                }

                public int SizeX {
                    get { return GetValue<int>("SizeX"); }
                    set { _jsonObject["SizeX"] = value.ToString(); }
                }

                public int SizeY {
                    get { return GetValue<int>("SizeY"); }
                    set { _jsonObject["SizeY"] = value.ToString(); }
                }
            }
            public class SecureWalletPicker : Node                
            {
                public string ItemType {
                    get { return this["ItemType"]; }
                    set { _jsonObject["ItemType"] = value; }
                }
            }
            public class ContactPicker : Node
            {
                public string TargetUri {
                    get { return this["TargetUri"]; }
                    set { _jsonObject["TargetUri"] = value; }
                }

                public string Filters {
                    get { return this["Filters"]; }
                    set { _jsonObject["Filters"] = value; }
                }

                public string ValidationRegex {
                    get { return this["ValidationRegex"]; }
                    set { _jsonObject["ValidationRegex"] = value; }
                }

                public string ValidationRegexFailureMessage {
                    get { return this["ValidationRegexFailureMessage"]; }
                    set { _jsonObject["ValidationRegexFailureMessage"] = value; }
                }
            }

            public class Button : Node
            {
                public string TargetUri {
                    get { return this["TargetUri"]; }
                    set { _jsonObject["TargetUri"] = value; }
                }
            }

            public class ContextItem : Node
            {
                public string TargetUri {
                    get { return this["TargetUri"]; }
                    set { _jsonObject["TargetUri"] = value; }
                }

                public string ContextItemPosition {
                    get { return this["ContextItemPosition"]; }
                    set { _jsonObject["ContextItemPosition"] = value; }
                }

                public string IconType {
                    get { return this["IconType"]; }
                    set { _jsonObject["IconType"] = value; }
                }
            }

            public class OptionPicker : Node
            {
                /// <summary>
                /// Stored as "true" or "false" text, which bool.TryParse reads directly.
                /// </summary>
                public bool IsRating {
                    get { return GetValue<bool>("IsRating"); }
                    set { _jsonObject["IsRating"] = value ? "true" : "false"; }
                }
            }
            public class VZeroPicker : Node {
                public string TargetUri
                {
                    get { return this["TargetUri"]; }
                    set { _jsonObject["TargetUri"] = value; }
                }

                public string ClientToken
                {
                    get { return this["ClientToken"]; }
                    set { _jsonObject["ClientToken"] = value; }
                }

                /// <summary>
                /// Written with the invariant culture for the same reason as GeoTag, and read back
                /// through the invariant double conversion.
                /// </summary>
                public double Total
                {
                    get { return GetValue<double>("Total"); }
                    set { _jsonObject["Total"] = value.ToString(CultureInfo.InvariantCulture); }

                }

                public string SubmitButtonText
                {
                    get { return this["SubmitButtonText"]; }
                    set { _jsonObject["SubmitButtonText"] = value; }

                }
            }
            public class AndroidPayPicker : Node {
                public string TargetUri
                {
                    get { return this["TargetUri"]; }
                    set { _jsonObject["TargetUri"] = value; }
                }

                public string Provider
                {
                    get { return this["Provider"]; }
                    set { _jsonObject["Provider"] = value; }
                }

                public string Merchant
                {
                    get { return this["Merchant"]; }
                    set { _jsonObject["Merchant"] = value; }
                }

                public string CurrencyCode
                {
                    get { return this["CurrencyCode"]; }
                    set { _jsonObject["CurrencyCode"] = value; }
                }

                public double Total
                {
                    get { return GetValue<double>("Total"); }
                    set { _jsonObject["Total"] = value.ToString(CultureInfo.InvariantCulture); }
                }

                public bool Sandbox
                {
                    get { return GetValue<bool>("Sandbox"); }
                    set { _jsonObject["Sandbox"] = value ? "true" : "false"; }
                }                


            }
            public class SocialLoginPicker : Node
            {
                public string Provider {
                    get { return this["Provider"]; }
                    set { _jsonObject["Provider"] = value; }
                }

                public string TargetUri {
                    get { return this["TargetUri"]; }
                    set { _jsonObject["TargetUri"] = value; }
                }
            }
            public class OrderGroup : Node {


            }
        }

        /// <summary>
        /// Base of the voucher kinds nested inside it. BarCode, Activator, Countdown and FlashPass
        /// inherit these timing and expiry accessors, all stored in the same JSON.
        /// </summary>
        public class Voucher : Node
        {
            /// <summary>
            /// Names the enclosing type as Node.Voucher where its siblings write Voucher; both
            /// refer to the same base class.
            /// </summary>
            public class BarCode : Node.Voucher
            {
                public string CodeType {
                    get { return this["CodeType"]; }
                    set { _jsonObject["CodeType"] = value; }
                }
            }

            public class Activator : Voucher
            {
            }

            public class Countdown : Voucher
            {
            }

            public class FlashPass : Voucher
            {
                public string PassType {
                    get { return this["PassType"]; }
                    set { _jsonObject["PassType"] = value; }
                }

                public string Seed {
                    get { return this["Seed"]; }
                    set { _jsonObject["Seed"] = value; }
                }

                public int UpdateResolution {
                    get { return GetValue<int>("UpdateResolution"); }
                    set { _jsonObject["UpdateResolution"] = value.ToString(); }
                }
            }

            /// <summary>
            /// Stored as decimal text and read back via GetValue&lt;int&gt;, so a missing key reads
            /// as 0.
            /// </summary>
            public int Interval{
                get{ return GetValue<int>("Interval"); }
                set{ _jsonObject["Interval"] = value.ToString(); }
            }

            /// <summary>
            /// Like the other voucher dates, stored as "u" text and returned after ToUniversalTime.
            /// </summary>
            public DateTime LastDisplayed{
                get{ return GetValue<DateTime>("LastDisplayed").ToUniversalTime(); }
                set{ _jsonObject["LastDisplayed"] = value.ToString("u"); }
            }

            public DateTime Activated{
                get{ return GetValue<DateTime>("Activated").ToUniversalTime(); }
                set{ _jsonObject["Activated"] = value.ToString("u"); }
            }

            public DateTime Expiry{
                get{ return GetValue<DateTime>("Expiry").ToUniversalTime(); }
                set{ _jsonObject["Expiry"] = value.ToString("u"); }
            }

            public int Lifetime
            {
                get { return GetValue<int>("Lifetime"); }
                set { _jsonObject["Lifetime"] = value.ToString(); }
            }

            public string LifetimeUnits{
                get{ return this["LifetimeUnits"]; }
                set{ _jsonObject["LifetimeUnits"]=value; }
            }

            public string ComparisonHash {
                get { return this["ComparisonHash"]; }
                set { _jsonObject["ComparisonHash"] = value; }
            }

            public string Logic {
                get { return this["Logic"]; }
                set { _jsonObject ["Logic"] = value; }
            }

            /// <summary>
            /// Stored as "true" or "false" text, and a missing key reads as false.
            /// </summary>
            public bool ForceExpired
            {
                get { return GetValue<bool> ("ForceExpired"); }
                set {  _jsonObject ["ForceExpired"] = value ? "true" : "false"; }
            }
        }
    }
}
