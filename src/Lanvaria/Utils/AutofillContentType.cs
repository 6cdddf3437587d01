/*
 * Lists the autofill content kinds a field can carry: none, username or password.
 */
namespace Lanvaria.Utils
{
    public enum AutofillContentType
    {
        None,
        Username,
        Password
    }
}
