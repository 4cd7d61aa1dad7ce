/*
 * Build switches: never a demo, and the configured license key passes through unchanged.
 */
namespace PrineNia.ApplicationServices;

internal static class BuildEdition
{
    public static bool IsDemo => false;

    public static string LicenseKey(string configuredKey) => configuredKey;
}
