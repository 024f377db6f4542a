/*
 * Constant name, version and build strings that identify the application.
 */
namespace Garrinia
{
    static class AppInfo
    {
        public const string Name = "ZalteVia";
        public const string Version = "1.0.0";
        public const string Build = "2026.10";
    }
}
