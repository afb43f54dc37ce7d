/*
 * Hands a link to xdg-open as a separate process, so the desktop's default handler opens it
 * outside the application; the constants are the fixed destinations the interface uses.
 */
using System.Diagnostics;

namespace VelviRix.App.Core;

/// Opens the external links the interface points at - the site, the download
/// page, Telegram and the policies. They leave the application, straight into
/// the browser.
///
/// The URL is passed with the <c>ArgumentList</c> - never concatenated, which
/// would let a URL carry a second instruction - and <c>xdg-open</c> decides
/// what opens it. Failing quietly is deliberate: a link that cannot be followed
/// has nothing useful to say about itself.
public static class Links
{
    /// <summary>
    /// Open itself accepts any string, not only these, and whatever is passed reaches xdg-open as
    /// one argument.
    /// </summary>
    public const string Website = "https://www.vpnservice.example/";
    public const string Download = "https://www.vpnservice.example/download/";
    public const string GetLicense = "https://www.vpnservice.example/premium/";
    public const string Privacy = "https://www.vpnservice.example/privacy/";
    public const string Terms = "https://www.vpnservice.example/terms-of-use/";
    public const string Support = "https://t.me/example_vpn_support";
    public static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo("xdg-open")
            {
                UseShellExecute = false,
                ArgumentList = { url },
            });
        }
        catch
        {
        }
    }
}
