/*
 * Lets callers read, write and test a node's tags with dictionary-style syntax, passing each call
 * straight through to the node's tag methods.
 */
namespace Core
{
    public class TagProxy
    {
        private INode _nodeParent;

        public TagProxy(INode nodeParent)
        {
            _nodeParent = nodeParent;
        }

        public string this[string Key]
        {
            get
            {
                return _nodeParent.GetTag(Key);
            }
            set
            {
                _nodeParent.SetTag(Key, value);
            }
        }

        public bool ContainsKey(string Key)
        {
            return _nodeParent.HasTag(Key);
        }
    }
}
