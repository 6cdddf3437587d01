// Stand-in for Unosquare.Labs.EmbedIO.Constants: the request verbs a module handler is added for.
namespace Unosquare.Labs.EmbedIO.Constants
{
    public enum HttpVerbs
    {
        Get,
        Head,
    }
}
