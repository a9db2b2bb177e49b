/*
 * Records one installed third-party package: its id, install time, the ETag of the downloaded
 * file, and how to uninstall it.
 */
using System;

namespace Launcher.data.persistent
{
    class ThirdPartyInstallation
    {
        public required string Id { get; set; }
        public required DateTime InstallDate { get; set; }
        public required string DownloadFileEtag { get; set; }
        public string? UninstallCommand { get; set; }
        public bool UninstallAsAdmin { get; set; }
    }
}
