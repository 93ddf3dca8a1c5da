// Stand-in for the product's hidden-string decoder TextCodec (not the real one).
// The real class decodes the licence data and the licence server's reply; this stand-in
// decodes nothing and returns the text it is given, so the licence check stays in force.
namespace Synoren.IMLicense
{
    internal static class TextCodec
    {
        public static string xcc381ffa3ede662f(string text)
        {
            return text;
        }

        public static string x246b032720dd4c0d(string text)
        {
            return text;
        }
    }
}
