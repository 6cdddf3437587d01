namespace ValroVan
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Stores the object in the given variable and returns it, so a view built inside an
        /// initializer can also be kept in a field.
        /// </summary>
        public static T Assign<T>(this T obj, out T variable)
        {
            variable = obj;
            return obj;
        }
    }
}
