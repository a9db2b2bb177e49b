/*
 * Describes a third-party package: its id, its storage location (Azure fields or a provider and
 * path), the download file name, and install and uninstall commands, each with an elevation flag.
 */
namespace Launcher.data.transfer
{
    class ThirdPartySoftware
    {
        public required string Id { get; set; }
        public string? AzureStorageAccount { get; set; }
        public string? AzureBlobContainer { get; set; }
        public string? AzureBlobPath { get; set; }
        public string? AzureSasToken { get; set; }
        public string? BlobProvider { get; set; }
        public string? BlobPath { get; set; }
        public required string DownloadFileName { get; set; }
        public required string InstallCommand { get; set; }
        public bool InstallAsAdmin { get; set; }
        public string? UninstallCommand { get; set; }
        public bool UninstallAsAdmin { get; set; }
    }
}
