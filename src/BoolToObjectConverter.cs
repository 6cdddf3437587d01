/*
 * Non-generic converter that fixes the generic base converter's type argument to object.
 */
namespace ValroVan
{
    public class BoolToObjectConverter : BoolToObjectConverter<object>
    {
        public BoolToObjectConverter() : base()
        {
        }
    }
}
