// Stand-in for the GetText translation library: no translations ship, so each text is returned in
// the English it is given.
namespace GetText
{
    public static class L
    {
        public static string _(string text)
        {
            return text;
        }
    }
}
