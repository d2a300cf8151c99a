// Build-time configuration (single exe distribution).
namespace ScreenLinkDesk
{
    /// <summary>
    /// Values compiled into the single executable; changing them requires a rebuild.
    /// </summary>
    static class BuildConfig
    {
        // Base URL of the ScreenLink Desk service, e.g. "https://desk.example.com".
        public const string ServerUrl = "https://desk.remote-support.example";

        // Publisher shown in the Windows Firewall dialog when hosting.
        public const string Publisher = "Sample Publisher Ltd";
    }
}
