/*
 * Holds the version and last update time reported for an Xmax license.
 */
namespace Launcher.data.transfer
{
    class XmaxLicenseInfoResult
    {
        public string? Version { get; set; }
        public long? LastUpdateTime { get; set; }
    }
}
