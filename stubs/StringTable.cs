// Stand-in for the product's hidden-string table Resources.StringTable (not the real one).
// The real class turns the hidden strings of the clients into their text; this stand-in
// decodes nothing: each member returns the text it is given, whatever the number beside it.
namespace Resources
{
    internal static class StringTable
    {
        public static string GetString(string text, int key)
        {
            return text;
        }

        public static string _d574bb1a8f3e9cbc(string text, int key)
        {
            return text;
        }

        public static string Decrypt(string text, int key)
        {
            return text;
        }

        public static string Decode(string text, int key)
        {
            return text;
        }
    }
}
