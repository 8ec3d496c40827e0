namespace UcmaClient
{
    /// <summary>
    /// An ObjectWrapper is a wrapper around some object which
    /// comes from the UCMA library and cannot be modified itself.
    /// 
    /// The WrappedObject property gives access to the wrapped
    /// object.
    /// </summary>
    public class ObjectWrapper<WRAPPED>
    {
        /// <summary>
        /// Set once in the constructor and never replaced, so it refers to the same UCMA object for
        /// the wrapper's lifetime.
        /// </summary>
        public WRAPPED WrappedObject { get; private set; }

        protected ObjectWrapper(WRAPPED wrappedObject)
        {
            this.WrappedObject = wrappedObject;
        }
    }
}
