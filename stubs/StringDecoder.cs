// Stand-in for the product's hidden-string decoder ResourceStrings.StringDecoder (not the real
// one). It decodes nothing: DecodeString returns the text it is given, whatever the number.
namespace ResourceStrings
{
    internal static class StringDecoder
    {
        public static string DecodeString(string text, int key)
        {
            return text;
        }
    }
}
