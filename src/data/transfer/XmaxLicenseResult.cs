/*
 * Holds a license's version and its license text, both optional.
 */
namespace Launcher.data.transfer
{
    class XmaxLicenseResult
    {
        public string? Version { get; set; }
        public string? License { get; set; }
    }
}
