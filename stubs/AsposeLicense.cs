// Stand-in for the maker's holder of the component licence text (Lib.AsposeLicense), which is not
// to be had here: it holds no licence text.
namespace Lib
{
    public static class AsposeLicense
    {
        public static string Get() => string.Empty;
    }
}
