/*
 * Holds a one-method dice interface returning a float, and a static class of compile-time string
 * constants for the plugin identity, token naming and supported game version.
 */
namespace ZalraRia.Wildblood
{
    public interface IDice { float Value(); }

    public static class WildbloodCore
    {
        public const string PluginGuid = "com.cyribex.wildblood";
        public const string ProductName = "Wildblood";
        public const string ProductVersion = "0.5.7";
        public const string Family = "Fang";
        public const string TokenNamespace = "wildblood";
        public const string TokenPrefix = "cyribex_wildblood_";
        public const string SupportedGameVersion = "1.0.17";
    }
}
