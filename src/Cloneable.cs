namespace Core
{
    /// <summary>
    /// Provide a copy method, which is necessary for appending new orderable items to buckets
    /// </summary>

    public abstract class Cloneable<T> where T : class
    {

        /// <summary>
        /// Returns a shallow copy of this object
        /// </summary>
        /// <returns></returns>
        public T Clone()
        {
            return this.MemberwiseClone() as T;
        }
    }
}
