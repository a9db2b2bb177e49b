/*
 * Installs third-party packages into per-package folders under the launcher's thirdparty
 * directory. ObtainPendingThirdPartySoftware keeps the packages that LauncherState does not report
 * as installed with their current download ETag. InstallThirdPartySoftware then handles each
 * package: it runs the recorded uninstall command, resets the folder, downloads into it and runs
 * the install command there, reporting each phase through the handlers. An optional cancellation
 * token is checked between packages and steps, and aborts the work with
 * OperationCanceledException.
 */
using Launcher.data;
using Launcher.data.events;
using Launcher.data.persistent;
using Launcher.data.transfer;
using Launcher.http;
using Launcher.util.process;

using log4net;

namespace Launcher.util
{
    internal class ThirdPartyInstaller
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ThirdPartyInstaller));

        public event EventHandler OnInstallCompleted;
        public event EventHandler OnUninstallCompleted;
        /// <summary>
        /// Unlike the two events above, these are public delegate fields that anyone may assign or
        /// replace; each is invoked only when not null.
        /// </summary>
        public EventHandler OnInstallationStarted;
        public EventHandler OnUninstallStarted;
        public EventHandler OnDownloadStarted;
        public EventHandler OnDownloadProgress;
        /// <summary>
        /// Null when no token was given; cancellation checks then have no effect.
        /// </summary>
        private CancellationToken? _cancellationToken;

        public ThirdPartyInstaller(CancellationToken? cancellationToken = default)
        {
            _cancellationToken = cancellationToken;
        }

        public async Task<List<ThirdPartySoftware>> ObtainPendingThirdPartySoftware(List<ThirdPartySoftware> softwareDefinitions)
        {
            List<ThirdPartySoftware> pendingSoftware = new List<ThirdPartySoftware>();
            foreach (ThirdPartySoftware software in softwareDefinitions)
            {
                // Checked before each network request, so a cancelled token stops the scan between
                // packages.
                CheckForCancellation();

                _cancellationToken?.ThrowIfCancellationRequested();

                var etag = await ObtainCurrentEtag(software);
                // Packages whose ETag cannot be fetched are left out, so they are neither pending
                // nor reported as failed.
                if (etag == null)
                {
                    log.ErrorFormat("Skipping software {0} as no Etag could be identified", software.Id);
                    continue;
                }

                if (LauncherState.Instance.IsThirdPartySoftwareVersionInstalled(software.Id, etag))
                {
                    log.InfoFormat("Software {0} is already installed", software.Id);
                    continue;
                }
                pendingSoftware.Add(software);
            }
            return pendingSoftware;
        }

        public async Task<List<ThirdPartyInstallation>> InstallThirdPartySoftware(List<ThirdPartySoftware> softwareDefinitions)
        {
            List<ThirdPartyInstallation> successfulInstallations = new List<ThirdPartyInstallation>();
            foreach (ThirdPartySoftware software in softwareDefinitions)
            {
                CheckForCancellation();

                // The ETag is fetched again here, and this value is the one recorded for the new
                // installation; a package without one is skipped before anything is uninstalled.
                var etag = await ObtainCurrentEtag(software);
                if (etag == null)
                {
                    log.ErrorFormat("Skipping software {0} as no Etag could be identified", software.Id);
                    continue;
                }

                if (await InstallThirdPartySoftware(software))
                {
                    // Only packages whose install command exits with 0 are recorded; the list is
                    // returned and not saved to LauncherState here.
                    var newInstallation = new ThirdPartyInstallation
                    {
                        Id = software.Id,
                        InstallDate = DateTime.Now,
                        DownloadFileEtag = etag,
                        UninstallCommand = software.UninstallCommand,
                        UninstallAsAdmin = software.UninstallAsAdmin
                    };
                    successfulInstallations.Add(newInstallation);
                }
            }

            return successfulInstallations;
        }

        private async Task PrepareInstallation(ThirdPartySoftware software)
        {
            // uninstall software if needed
            ThirdPartyInstallation installedSoftware = LauncherState.Instance.GetInstalledThirdPartySoftware(software.Id);
            // Only a recorded installation with a non-blank uninstall command is uninstalled, in
            // its package folder and with the recorded admin flag; a non-zero exit code is logged
            // and does not stop the reinstall.
            if (installedSoftware != null)
            {

                String uninstallCommand = installedSoftware.UninstallCommand;
                bool runUninstallAsAdmin = installedSoftware.UninstallAsAdmin;
                if (!string.IsNullOrWhiteSpace(uninstallCommand))
                {
                    if (OnUninstallStarted != null)
                    {
                        OnUninstallStarted(this, new ThirdPartySoftwareEventArgs(software.Id));
                    }
                    string thirdPartyDir = GetThirdPartySoftwareTargetDir(software.Id);
                    var exitCode = await CommandRunner.RunCommandAsync(uninstallCommand, thirdPartyDir, runUninstallAsAdmin);
                    if (exitCode == 0 && OnUninstallCompleted != null)
                    {
                        OnUninstallCompleted(this, new ThirdPartySoftwareEventArgs(software.Id));
                    }
                    log.InfoFormat("Uninstall command \"{0}\" returned exit code {1}", uninstallCommand, exitCode);
                }
            }

            CheckForCancellation();

            // Ensure existing installation folder is removed (if app is terminated unexpectedly in an earlier installation process, there might be something left over)
            string targetDir = GetThirdPartySoftwareTargetDir(software.Id);
            // The uninstall has to run before this delete because it uses the old folder as its
            // working directory. Only IOException is caught, so a folder that cannot be removed is
            // logged and reused, while other errors propagate.
            if (Directory.Exists(targetDir))
            {
                log.InfoFormat("Removing existing software directory {0}", targetDir);
                try
                {
                    Directory.Delete(targetDir, true);
                }
                catch (IOException e)
                {
                    log.ErrorFormat("Could not delete existing folder \"{0}\": {1}", targetDir, e.Message);
                }
            }
            log.InfoFormat("Creating software target directory {0}", targetDir);
            Directory.CreateDirectory(targetDir);
        }

        private async Task<LauncherBlobInfo> DownloadSoftware(ThirdPartySoftware software)
        {
            if (OnDownloadStarted != null)
            {
                OnDownloadStarted(this, new ThirdPartySoftwareEventArgs(software.Id));
            }
            var downloader = new BlobDownloader();
            // Forwards the downloader's percentage to OnDownloadProgress, with this installer as
            // sender.
            downloader.OnDownloadProgress += (object a, EventArgs progress) =>
            {
                long dlProgress = ((DownloadProgressEventArgs)progress).ProgressPercent;
                if (OnDownloadProgress != null)
                {
                    OnDownloadProgress(this, new DownloadProgressEventArgs(dlProgress));
                }
            };

            // A null result means the download failed.
            return await downloader.DownloadThirdPartySoftware(software, GetThirdPartySoftwareTargetDir(software.Id));
        }

        private static String GetThirdPartySoftwareTargetDir(String softwareId)
        {
            // E.g. id "tool" gives <data dir>\thirdparty\tool.
            return $"{Paths.PATH_THIRDPARTY}{Path.DirectorySeparatorChar}{softwareId}";
        }

        public async Task<bool> InstallThirdPartySoftware(ThirdPartySoftware software)
        {
            CheckForCancellation();

            log.InfoFormat("Preparing installation of software {0}", software.Id);
            // Preparation comes first because it deletes and recreates the folder that the
            // download goes into.
            await PrepareInstallation(software);

            if (await DownloadSoftware(software) == null)
            {
                log.ErrorFormat("Download for software {0} failed -> skipping ", software.Id);
                return false;
            }

            log.InfoFormat("Starting installation of software {0}", software.Id);
            if (OnInstallationStarted != null)
            {
                OnInstallationStarted(this, new ThirdPartySoftwareEventArgs(software.Id));
            }
            string thirdPartyDir = GetThirdPartySoftwareTargetDir(software.Id);
            int exitCode = await CommandRunner.RunCommandAsync(software.InstallCommand, thirdPartyDir, software.InstallAsAdmin);
            if (exitCode != 0)
            {
                log.ErrorFormat("Install command execution returned exit code {0} and is considered to have failed.", exitCode);
            }

            // Fires after the command whatever its exit code; only the returned flag separates
            // success from failure.
            if (OnInstallCompleted != null)
            {
                OnInstallCompleted(this, new ThirdPartySoftwareEventArgs(software.Id));
            }

            return exitCode == 0;
        }

        private void CheckForCancellation()
        {
            if (_cancellationToken != null)
            {
                // Throws OperationCanceledException once cancellation has been requested.
                _cancellationToken?.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Returns null when BlobDownloader gives no ETag; both callers then skip the package.
        /// </summary>
        private static async Task<string?> ObtainCurrentEtag(ThirdPartySoftware software)
        {
            log.InfoFormat("Obtaining current etag for software {0}", software.Id);
            var etag = await BlobDownloader.GetETag(software);
            if (etag == null)
            {
                log.InfoFormat("Could not obtain ETag for software {0}", software.Id);
            }
            else
            {
                log.InfoFormat("Etag for software {0} is '{1}'", software.Id, etag);
            }

            return etag;
        }
    }
}
