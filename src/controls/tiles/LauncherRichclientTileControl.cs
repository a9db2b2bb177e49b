/*
 * Drives one launcher tile for a downloadable rich client. It derives a RichclientState from the
 * stored installation record, the installed folder, the blob store's metadata, pending fonts,
 * pending third-party software and the installed XMAX version, then shows a matching icon, label
 * or progress ring. On click it runs whatever step that state calls for before starting the
 * client. Init must run first: it wires the handlers, builds the context menu and fills the two
 * pending fields that UpdateRichclientState reads. Long steps set currentState and Content while
 * they work and check the shared CancellationToken between stages; the client and XMAX download
 * methods catch the resulting OperationCanceledException and only log it.
 */
using Launcher.authentication;
using Launcher.controls.dialogs;
using Launcher.data.enums;
using Launcher.data.events;
using Launcher.data.fonts;
using Launcher.data.persistent;
using Launcher.data.transfer;
using Launcher.http;
using Launcher.util;
using Launcher.util.process;
using log4net;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static Launcher.util.TileUtils;

namespace Launcher.controls.tiles
{
    /// <summary>
    /// Content is replaced as a whole on every state change: getIcon() when READY, otherwise an
    /// indicator StackPanel built by GenerateIndicator.
    /// </summary>
    class LauncherRichclientTileControl : LauncherTileControl
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LauncherRichclientTileControl));

        /// <summary>
        /// Supplies the client name, project version, blob SAS URL, font color and
        /// AllowedXmaxVersions; the first allowed XMAX version is used as the download and license
        /// target.
        /// </summary>
        private readonly LauncherRichclientTile tileConfig;
        /// <summary>
        /// Written by UpdateRichclientState and also set directly to DOWNLOADING, EXTRACTING or
        /// INSTALLING while work runs; TileClicked reads it to ignore clicks during that work.
        /// </summary>
        private RichclientState currentState;
        /// <summary>
        /// Last result of DetectXmaxState, refreshed each time that method is called through
        /// GetMatchingInstalledRichclientState, EnsureValidXmaxVersion or ForceReinstallXmax.
        /// </summary>
        private XmaxState currentXmaxState;
        /// <summary>
        /// Supplied by the owner and checked between stages; a cancelled token makes the next
        /// ThrowIfCancellationRequested abort the running pipeline.
        /// </summary>
        private readonly CancellationToken cancellationToken;
        /// <summary>
        /// The five menu items are created once in PrepareContextMenu; their visibility is
        /// recomputed every time the menu opens.
        /// </summary>
        private MenuItem forceStartRichClient;
        private MenuItem forceReDownloadRichClient;
        private MenuItem forceReInstallXmax;
        private MenuItem forceInstallFontsAsSystemFonts;
        private MenuItem forceInstallThirdPartySoftware;
        /// <summary>
        /// Null means no font installation is due. DetectFontsState and
        /// ForceInstallFontsAsSystemFonts set it, and it is cleared after an install attempt
        /// whether or not that attempt succeeded.
        /// </summary>
        private FontsInstallation pendingFontsInstallation;
        /// <summary>
        /// The full configured list: the input to pending detection and what the force-install menu
        /// item reinstalls in full.
        /// </summary>
        private readonly List<ThirdPartySoftware> thirdPartySoftwareList;
        /// <summary>
        /// Subset of thirdPartySoftwareList still to be installed; re-detected after every
        /// InternalInstallSoftware run.
        /// </summary>
        private List<ThirdPartySoftware> pendingThirdPartySoftwareList;

        /// <summary>
        /// Only stores its arguments; no detection or UI work happens until Init is awaited.
        /// </summary>
        public LauncherRichclientTileControl(TilesUserControl tilesUserControl, LauncherRichclientTile tileConfig, List<ThirdPartySoftware> thirdPartySoftwareList, CancellationToken cancellationToken)
            : base(tileConfig, tilesUserControl, LauncherConstants.DEFAULT_WIDTH_RICHCLIENT_TILE)
        {
            this.tileConfig = tileConfig;
            this.cancellationToken = cancellationToken;
            this.thirdPartySoftwareList = thirdPartySoftwareList;
        }

        /// <summary>
        /// async init method to initialize the specific tile
        /// </summary>
        public override async Task Init()
        {
            Click += LauncherTileClicked;
            ContextMenuOpening += LauncherRichclientTileControl_ContextMenuOpening;
            PrepareContextMenu();
            // Both pending fields must be filled before UpdateRichclientState runs, because
            // GetMatchingInstalledRichclientState decides between FONTS_INSTALLATION_PENDING,
            // THIRD_PARTY_INSTALLATIONS_PENDING and the XMAX check by reading them.
            pendingFontsInstallation = await DetectFontsState();
            pendingThirdPartySoftwareList = await DetectThirdPartySoftwareState();
            await UpdateRichclientState();
        }

        /// <summary>
        /// Event handlers must return void, so this bridges the Click event to the awaitable
        /// TileClicked.
        /// </summary>
        private async void LauncherTileClicked(object sender, RoutedEventArgs e)
        {
            await TileClicked();
        }

        /// <summary>
        /// The menu offers forced actions only in states where an installation for the active
        /// server exists. During DOWNLOADING, EXTRACTING, INSTALLING or NOT_DOWNLOADED, all items
        /// stay collapsed and the menu is suppressed.
        /// </summary>
        private void LauncherRichclientTileControl_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Start from all collapsed so visibility from a previous opening does not carry over
            // into a state that no longer allows it.
            forceStartRichClient.Visibility = Visibility.Collapsed;
            forceReDownloadRichClient.Visibility = Visibility.Collapsed;
            forceReInstallXmax.Visibility = Visibility.Collapsed;
            forceInstallFontsAsSystemFonts.Visibility = Visibility.Collapsed;
            forceInstallThirdPartySoftware.Visibility = Visibility.Collapsed;

            if (new List<RichclientState>() {
                    RichclientState.READY,
                    RichclientState.UPDATE_AVAILABLE,
                    RichclientState.UPDATE_WARNING,
                    RichclientState.XMAX_VERSION_INCOMPATIBLE,
                    RichclientState.FONTS_INSTALLATION_PENDING,
                    RichclientState.THIRD_PARTY_INSTALLATIONS_PENDING}.Contains(currentState))
            {
                forceStartRichClient.Visibility = Visibility.Visible;
                forceReDownloadRichClient.Visibility = Visibility.Visible;
                forceReInstallXmax.Visibility = Visibility.Visible;
                forceInstallFontsAsSystemFonts.Visibility = Visibility.Visible;
                forceInstallThirdPartySoftware.Visibility = Visibility.Visible;

            }

            // In READY a plain click already starts the client, so the force-start item is hidden
            // there.
            if (currentState == RichclientState.READY)
            {
                forceStartRichClient.Visibility = Visibility.Collapsed;
            }
            // With no configured third-party software there is nothing for the force-install item
            // to do.
            if (thirdPartySoftwareList.Count == 0)
            {
                forceInstallThirdPartySoftware.Visibility = Visibility.Collapsed;
            }

            // When no item is visible, setting Handled cancels the opening, so an empty menu never
            // appears.
            if (forceStartRichClient.Visibility != Visibility.Visible
             && forceReDownloadRichClient.Visibility != Visibility.Visible
             && forceReInstallXmax.Visibility != Visibility.Visible
             && forceInstallFontsAsSystemFonts.Visibility != Visibility.Visible
             && forceInstallThirdPartySoftware.Visibility != Visibility.Visible)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds the tile's ContextMenu with all items collapsed; the opening handler decides what
        /// is shown.
        /// </summary>
        private void PrepareContextMenu()
        {
            ContextMenu = new ContextMenu();

            forceStartRichClient = new MenuItem()
            {
                Header = Properties.Resources.ForceStartRichClientMenuItem,
                FontSize = LauncherConstants.DEFAULT_FONT_SIZE,
                Visibility = Visibility.Collapsed
            };
            // Starts the installed client directly, bypassing the font, third-party and XMAX
            // checks that a normal click would run first.
            forceStartRichClient.Click += (a, b) => { StartRichClient(); };
            ContextMenu.Items.Add(forceStartRichClient);

            forceReDownloadRichClient = new MenuItem()
            {
                Header = Properties.Resources.ForceReDownloadRichClientMenuItem,
                FontSize = LauncherConstants.DEFAULT_FONT_SIZE,
                Visibility = Visibility.Collapsed
            };
            forceReDownloadRichClient.Click += async (a, b) => {

                // A re-download is only started when the active installation's executable is not
                // running; otherwise an error dialog is shown and nothing is downloaded.
                if (!IsRichClientRunning())
                {
                    await DownloadAndStartRichclient();
                }
                else
                {
                    LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.ForceReDownloadRichClientRunningTitle, Properties.Resources.ForceReDownloadRichClientRunningText);
                }
            };
            ContextMenu.Items.Add(forceReDownloadRichClient);


            // Carries the UAC shield icon because the uninstall step runs a script with the
            // "runas" verb, which asks for elevation.
            forceReInstallXmax = new MenuItem()
            {
                Header = Properties.Resources.ForceReInstallXmaxMenuItem,
                FontSize = LauncherConstants.DEFAULT_FONT_SIZE,
                Visibility = Visibility.Collapsed,
                Icon = DyIcons.GetUacShieldIcon()
            };
            forceReInstallXmax.Click += async (a, b) => { await ForceReinstallXmax(); };
            ContextMenu.Items.Add(forceReInstallXmax);

            // Also carries the shield icon, as the fonts are installed system-wide rather than for
            // the current user.
            forceInstallFontsAsSystemFonts = new MenuItem()
            {
                Header = Properties.Resources.ForceInstallFontsAsSystemFontsMenuItem,
                FontSize = LauncherConstants.DEFAULT_FONT_SIZE,
                Visibility = Visibility.Collapsed,
                Icon = DyIcons.GetUacShieldIcon()
            };
            forceInstallFontsAsSystemFonts.Click += async (a, b) => { await ForceInstallFontsAsSystemFonts(); };
            ContextMenu.Items.Add(forceInstallFontsAsSystemFonts);

            forceInstallThirdPartySoftware = new MenuItem()
            {
                Header = Properties.Resources.ForceInstallThirdPartySoftwareMenuItem,
                FontSize = LauncherConstants.DEFAULT_FONT_SIZE,
                Visibility = Visibility.Collapsed,
                Icon = DyIcons.GetBoxIcon()
            };
            // Reinstalls the whole configured list, not just the pending subset.
            forceInstallThirdPartySoftware.Click += async (a, b) => { await ForceInstallThirdPartySoftware(); };
            ContextMenu.Items.Add(forceInstallThirdPartySoftware);

        }

        /// <summary>
        /// Clicks during DOWNLOADING, INSTALLING or EXTRACTING return at once, so a second pipeline
        /// cannot start on top of a running one.
        /// </summary>
        private async Task TileClicked()
        {
            log.InfoFormat("TileClicked with RichclientState '{0}'", currentState);

            if (currentState == RichclientState.DOWNLOADING || currentState == RichclientState.INSTALLING || currentState == RichclientState.EXTRACTING)
            {
                return;
            }

            // The checkout directory may have been emptied since the warning appeared, so the
            // state is recomputed first. It may now be UPDATE_AVAILABLE or something else, and the
            // switch below acts on the fresh value.
            if (currentState == RichclientState.UPDATE_WARNING)
            {
                await UpdateRichclientState();
                // state may change by updating, run the following operation in any case
            }

            await HandleTileClickByState();
        }
        /// <summary>
        /// Runs the action for currentState. Each fix-up branch recomputes the state afterwards and
        /// starts the client only if the result is READY; otherwise the tile is left showing the
        /// new state.
        /// </summary>
        private async Task HandleTileClickByState()
        {
            switch (currentState)
            {
                case RichclientState.NOT_DOWNLOADED:
                    await DownloadAndStartRichclient();
                    break;
                // Installs or replaces XMAX as needed; EnsureValidXmaxVersion may already have
                // started the client itself if the user chose to keep an incompatible version.
                case RichclientState.XMAX_VERSION_INCOMPATIBLE:
                    await EnsureValidXmaxVersion();
                    await UpdateRichclientState();
                    if (currentState == RichclientState.READY)
                    {
                        StartRichClient();
                    }
                    break;
                // Fonts come first, and third-party software is chained on the same click if it is
                // what remains. For example, FONTS_INSTALLATION_PENDING can become
                // THIRD_PARTY_INSTALLATIONS_PENDING, then READY, then the client starts.
                case RichclientState.FONTS_INSTALLATION_PENDING:
                    await EnsurePendingFontsInstalled();
                    await UpdateRichclientState();
                    if (currentState == RichclientState.THIRD_PARTY_INSTALLATIONS_PENDING)
                    {
                        await InstallPendingThirdPartySoftware();
                        await UpdateRichclientState();
                    }
                    if (currentState == RichclientState.READY)
                    {
                        StartRichClient();
                    }
                    break;
                case RichclientState.THIRD_PARTY_INSTALLATIONS_PENDING:
                    await InstallPendingThirdPartySoftware();
                    await UpdateRichclientState();
                    if (currentState == RichclientState.READY)
                    {
                        StartRichClient();
                    }
                    break;
                case RichclientState.READY:
                    StartRichClient();
                    break;
                case RichclientState.UPDATE_AVAILABLE:
                    await UpdateAndStartRichclient();
                    break;
                // Negative means update anyway, which is refused while the client is running.
                // Affirmative means start the existing installation. Any other dialog result does
                // nothing.
                case RichclientState.UPDATE_WARNING:
                    MessageDialogResult dialogResult = await LauncherDialogs.Instance.ShowUpdateWarningDialog();
                    switch (dialogResult)
                    {
                        case MessageDialogResult.Negative:
                            if (IsRichClientRunning())
                            {
                                LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.ForceReDownloadRichClientRunningTitle, Properties.Resources.ForceReDownloadRichClientRunningText);
                            }
                            else
                            {
                                await UpdateAndStartRichclient();
                            }
                            break;
                        case MessageDialogResult.Affirmative:
                            StartRichClient();
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// The old hash is read before downloading because the download records a new installation
        /// for the active server URL. Afterwards, the earlier folder is removed unless another
        /// server URL still uses it.
        /// </summary>
        private async Task UpdateAndStartRichclient()
        {
            string oldInstallationHash = LauncherState.Instance.GetInstallationHashForActiveCosimaServerUrl();
            await DownloadAndStartRichclient();
            DeleteOldRichclientInstallation(oldInstallationHash);
        }

        private void DeleteOldRichclientInstallation(string oldInstallationHash)
        {
            // A null hash means nothing was installed before, so there is nothing to delete.
            if (oldInstallationHash == null)
                return;

            // The folder is kept when another server URL's installation record still points at the
            // same hash.
            if (LauncherState.Instance.InstallationHashesContainsActiveInstallationHash(oldInstallationHash))
            {
                log.Info("Found old rich client installation but it is used by another url, too. Don't delete folder.");
                return;
            }

            DeleteUnusedRichclientInstallation(oldInstallationHash);
        }

        /// <summary>
        /// Deletes the folder only when exactly one executable is found there and no process of
        /// that executable is running. If it is running, the tile is set back to UPDATE_AVAILABLE
        /// and a warning is shown, leaving the folder in place.
        /// </summary>
        private void DeleteUnusedRichclientInstallation(string oldInstallationHash)
        {
            string oldRichclientFullPath = Paths.GetInstallationPath(oldInstallationHash);
            log.InfoFormat("Found old rich client installation with no other usage. Delete folder '{0}'", oldRichclientFullPath);

            bool deletionFlag = false;
            string executableName = FindRichclientExecutableName(oldRichclientFullPath);
            if (executableName != null)
            {
                if (ProcessUtils.ObtainProcessOfExecutable($"{oldRichclientFullPath}{Path.DirectorySeparatorChar}{executableName}") != null)
                {
                    currentState = RichclientState.UPDATE_AVAILABLE;
                    LauncherDialogs.Instance.ShowRichclientRunningWarning(currentState);
                }
                else
                {
                    deletionFlag = true;
                }
            }
            // Deletes the folder recursively. If zero or several executables were found,
            // deletionFlag stays false and the folder is kept.
            if (deletionFlag && Directory.Exists(oldRichclientFullPath))
            {
                Directory.Delete(oldRichclientFullPath, true);
                log.InfoFormat("Deleted old rich client installation folder '{0}'", oldRichclientFullPath);
            }
        }

        /// <summary>
        /// Full client pipeline: download, extract into the hash-named folder, patch connection
        /// settings, record the installation, then fonts, XMAX and third-party software, recompute
        /// the state, and start only if READY.
        /// </summary>
        private async Task DownloadAndStartRichclient()
        {
            try
            {
                // DOWNLOADING makes TileClicked ignore further clicks. The refresh button stays
                // disabled until UpdateRichclientState re-enables it.
                currentState = RichclientState.DOWNLOADING;
                tilesUserControl.SetIsEnabledRefreshButton(false);
                // Formatted with 0 so the label starts at 0 percent; the download callback then
                // rewrites the same label through UpdateProgressText.
                Content = GenerateWorkingIndicator(string.Format(Properties.Resources.DownloadingRichclientText, 0));

                DeactivateTile();

                BlobDownloader blobDownloader = new BlobDownloader
                {
                    OnDownloadProgress = (a, progress) =>
                    {
                        // The progress arguments are cast to DownloadProgressEventArgs;
                        // ProgressPercent is substituted into the resource text's first
                        // placeholder.
                        long percentProgress = ((DownloadProgressEventArgs)progress).ProgressPercent;
                        UpdateProgressText(Properties.Resources.DownloadingRichclientText, percentProgress);
                    }
                };
                cancellationToken.ThrowIfCancellationRequested();
                LauncherBlobInfo blobInfo = await blobDownloader.DownloadRichclient(tileConfig);

                // A null result or blank DownloadPath counts as a failed download. The state is
                // recomputed first so the tile leaves DOWNLOADING before the error dialog appears.
                if (blobInfo == null || string.IsNullOrWhiteSpace(blobInfo.DownloadPath))
                {
                    await UpdateRichclientState();
                    LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.RichclientDownloadFailedTitle, Properties.Resources.RichclientDownloadFailedText);
                }
                else
                {
                    currentState = RichclientState.EXTRACTING;
                    Content = GenerateWorkingIndicator(Properties.Resources.ExtractingText);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Null means extraction failed. This path returns before
                    // EmptyDownloadDirectory, so the downloaded zip stays in the download folder.
                    var extractPath = await ExtractCosimaZip(blobInfo.DownloadPath);
                    if (extractPath == null)
                    {
                        await UpdateRichclientState();
                        LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.RichclientDownloadFailedTitle, Properties.Resources.RichclientDownloadFailedText);
                        return;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // A patching failure only shows a dialog; the pipeline still records the
                    // installation and continues.
                    PatchConnectionSettings(extractPath);
                    // Uses the same name-and-URL hash as ExtractCosimaZip, so the record points at
                    // the folder just extracted. The blob's LastModified is stored for
                    // IsInstalledRichclientUpToDate to compare later.
                    string installationHash = GenerateInstallationHash(tileConfig.RichclientNameWithoutExtension, LauncherState.Instance.CosimaServerUrl);
                    LauncherState.Instance.AddRichclientInstallation(tileConfig.RichclientNameWithoutExtension, installationHash, blobInfo.LastModified);

                    cancellationToken.ThrowIfCancellationRequested();
                    // Fonts, then XMAX, then third-party software, each checked for cancellation
                    // first. Each may show dialogs or leave work undone, which
                    // UpdateRichclientState then reflects.
                    await EnsurePendingFontsInstalled();

                    cancellationToken.ThrowIfCancellationRequested();
                    await EnsureValidXmaxVersion();

                    cancellationToken.ThrowIfCancellationRequested();
                    await EnsurePendingThirdPartySoftwareInstalled();

                    await UpdateRichclientState();
                    if (currentState == RichclientState.READY)
                    {
                        // Only re-enabled here on the READY path before starting; other outcomes
                        // rely on UpdateRichclientState, which has already enabled it.
                        tilesUserControl.SetIsEnabledRefreshButton(true);
                        cancellationToken.ThrowIfCancellationRequested();
                        StartRichClient();
                    }
                }

                // Reached after a successful run and after a failed download, but not after the
                // extraction-failure return or a cancellation.
                EmptyDownloadDirectory();
            } catch (OperationCanceledException e)
            {
                log.Warn("Downloading and starting richclient was cancelled by user navigation", e);
            }

        }

        /// <summary>
        /// Deletes every file and then every subfolder directly under PATH_DOWNLOAD. An IOException
        /// on one entry is logged and the loop continues; other exception types propagate.
        /// </summary>
        private static void EmptyDownloadDirectory()
        {
            log.InfoFormat("Delete content of {0}", Paths.PATH_DOWNLOAD);
            DirectoryInfo di = new DirectoryInfo(Paths.PATH_DOWNLOAD);

            foreach (FileInfo file in di.GetFiles())
            {
                try { file.Delete(); }
                catch (IOException e)
                {
                    log.Error($"Could not delete file {file}", e);
                }
            }
            foreach (DirectoryInfo dir in di.GetDirectories())
            {
                try { dir.Delete(true); }
                catch (IOException e)
                {
                    log.Error($"Could not delete file {dir}", e);
                }
            }
        }

        /// <summary>
        /// The base URL is everything before the first "/cmsweb" in the active server URL; if that
        /// text is absent, Split returns the whole URL unchanged.
        /// </summary>
        private static void PatchConnectionSettings(string extractPath)
        {
            string baseUrl = LauncherState.Instance.CosimaServerUrl.Split("/cmsweb")[0];
            if (!RichclientPatcher.SetConnectionSettings(extractPath, baseUrl))
            {
                LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.PatchingConnectionSettingsFailedTitle, Properties.Resources.PatchingConnectionSettingsFailedText);

            }
        }

        /// <summary>
        /// The folder is named after the zip's file name without extension, so an archive "x.zip"
        /// is extracted into GetInstallationPath("x").
        /// </summary>
        private static async Task<string> ExtractXMAXZip(string downloadPath)
        {
            string downloadFileName = Path.GetFileNameWithoutExtension(downloadPath);
            string extractFullPath = Paths.GetInstallationPath(downloadFileName);
            return await ZipUtils.ExtractZip(downloadPath, extractFullPath);
        }

        /// <summary>
        /// The folder is named by the installation hash of the tile's client name and the active
        /// server URL, which matches what DownloadAndStartRichclient records afterwards.
        /// </summary>
        private async Task<string> ExtractCosimaZip(string downloadPath)
        {
            string installationHash = GenerateInstallationHash(tileConfig.RichclientNameWithoutExtension, LauncherState.Instance.CosimaServerUrl);
            string extractFullPath = Paths.GetInstallationPath(installationHash);
            return await ZipUtils.ExtractZip(downloadPath, extractFullPath);
        }

        /// <summary>
        /// True only when the active server URL has an installation hash, that folder contains
        /// exactly one executable, and a process for that full executable path exists.
        /// </summary>
        private static bool IsRichClientRunning()
        {
            string installationHash = LauncherState.Instance.GetInstallationHashForActiveCosimaServerUrl();

            if (installationHash != null)
            {
                string richclientFullPath = Paths.GetInstallationPath(installationHash);
                string executableName = FindRichclientExecutableName(richclientFullPath);

                if (executableName != null
                && ProcessUtils.ObtainProcessOfExecutable($"{richclientFullPath}{Path.DirectorySeparatorChar}{executableName}") != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Focuses the running client if one exists, otherwise launches it from the active
        /// installation folder.
        /// </summary>
        private static void StartRichClient()
        {
            // A missing hash falls back to an empty string so the path lookup still runs;
            // FindRichclientExecutableName then decides whether anything can be started there.
            string installationHash = LauncherState.Instance.GetInstallationHashForActiveCosimaServerUrl() ?? "";
            string richclientFullPath = Paths.GetInstallationPath(installationHash);
            log.InfoFormat("RichclientFullPath={0}", richclientFullPath);
            string executableName = FindRichclientExecutableName(richclientFullPath);

            // Null means zero or several .exe files in the folder, so the dialog reports that the
            // executable is not unique.
            if (executableName == null)
            {
                LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.RichclientExecutableNotUniqueTitle, Properties.Resources.RichclientExecutableNotUniqueText);
                return;
            }

            Process process;
            // Found by full executable path. The main process is brought to the front, and each of
            // its child processes is brought forward as well.
            if ((process = ProcessUtils.ObtainProcessOfExecutable($"{richclientFullPath}{Path.DirectorySeparatorChar}{executableName}")) != null)
            {
                /* richclient is currently running, try to give focus to its process window */
                log.InfoFormat("{0} in {1} already running as process {2}", executableName, richclientFullPath, process.Id);
                log.Info("Trying to give focus to running process");
                ProcessUtils.BringProcessToFront(process);
                List<Process> childProcesses = ProcessUtils.GetChildProcesses(process).ToList();
                log.InfoFormat("Found {0} child processes", childProcesses.Count);
                childProcesses.ForEach(childProcess =>
                {
                    log.InfoFormat("Trying to give focus to child process {0}", childProcess.ProcessName);
                    ProcessUtils.BringProcessToFront(childProcess);
                });
            }
            else
            {
                // The working directory is the installation folder itself, so the client resolves
                // relative paths against its own folder.
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    FileName = $"{richclientFullPath}{Path.DirectorySeparatorChar}{executableName}",
                    WorkingDirectory = richclientFullPath
                };
                // "-nl" followed by the language from TileUtils.GetLanguage() forms an argument
                // pair.
                processStartInfo.ArgumentList.Add("-nl");
                processStartInfo.ArgumentList.Add(TileUtils.GetLanguage());

                string refreshToken = OidcUserAuthentication.Instance.RefreshToken;
                // The refresh token is passed only when present, as a -D system property after
                // "-vmargs". ArgumentList quotes each entry separately, so every value stays one
                // argument.
                if (!string.IsNullOrWhiteSpace(refreshToken))
                {
                    processStartInfo.ArgumentList.Add("--launcher.appendVmargs");
                    processStartInfo.ArgumentList.Add("-vmargs");
                    processStartInfo.ArgumentList.Add("-D" + LauncherConstants.REFRESH_TOKEN_PROPERTY_NAME + "=" + refreshToken);
                }
                log.InfoFormat("Starting {0} in {1}", executableName, richclientFullPath);
                Process.Start(processStartInfo);
            }
        }

        /// <summary>
        /// Looks only at the top level of the folder and returns a name only when exactly one .exe
        /// exists. Otherwise it logs every candidate and returns null, as it does when the folder
        /// is missing.
        /// </summary>
        private static string FindRichclientExecutableName(string richclientFullPath)
        {
            if (Directory.Exists(richclientFullPath))
            {
                List<string> files = Directory.GetFiles(richclientFullPath, "*.exe", SearchOption.TopDirectoryOnly).ToList();

                if (files.Count == 1)
                {
                    string fileName = Path.GetFileName(files.First());
                    log.InfoFormat("Identified {0} as rich client exectuable in {1}", fileName, richclientFullPath);
                    return fileName;
                }
                else
                {
                    log.ErrorFormat("Found {0} executables in {1}", files.Count, richclientFullPath);
                    foreach (string fileName in files)
                    {
                        log.ErrorFormat("Potential RC: {0}", fileName);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Applies the default icon size and centering to the given Viewbox, then wraps it with the
        /// optional label.
        /// </summary>
        private StackPanel GenerateIconIndicator(Viewbox viewBoxIcon, string message = null)
        {
            viewBoxIcon.Height = LauncherConstants.DEFAULT_HEIGHT_ICON;
            viewBoxIcon.Width = LauncherConstants.DEFAULT_WIDTH_ICON;
            viewBoxIcon.HorizontalAlignment = HorizontalAlignment.Center;

            return GenerateIndicator(viewBoxIcon, message);
        }

        /// <summary>
        /// The progress ring uses the tile's font color, so it stays readable on the tile
        /// background.
        /// </summary>
        private StackPanel GenerateWorkingIndicator(string message = null)
        {
            ProgressRing progressRing = new MahApps.Metro.Controls.ProgressRing()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = TileUtils.BrushFromHexValue(tileConfig.FontColor)
            };
            return GenerateIndicator(progressRing, message);
        }

        /// <summary>
        /// Puts the control at index 0 and the optional label at index 1. UpdateProgressText
        /// depends on that two-child layout to find the label.
        /// </summary>
        private StackPanel GenerateIndicator(FrameworkElement control, string message = null)
        {
            StackPanel stackPanel = new StackPanel();
            stackPanel.Children.Add(control);
            if (message != null)
            {
                Label label = new Label()
                {
                    Content = message,
                    Foreground = TileUtils.BrushFromHexValue(tileConfig.FontColor),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                stackPanel.Children.Add(label);
            }
            return stackPanel;
        }

        /// <summary>
        /// Recomputes currentState and Content from scratch. NOT_DOWNLOADED with a download icon is
        /// the default, kept unless an installation record and its folder both exist.
        /// </summary>
        private async Task UpdateRichclientState()
        {
            // Re-enabled on every recompute, which ends the disabled period started by the
            // download methods.
            tilesUserControl.SetIsEnabledRefreshButton(true);
            RichclientState newState = RichclientState.NOT_DOWNLOADED;
            Viewbox viewBoxIcon = DyIcons.GetDyIcon(DyIcon.Download, TileUtils.BrushFromHexValue(tileConfig.FontColor));
            object tileContent = GenerateIconIndicator(viewBoxIcon, Properties.Resources.RichclientNotDownloadedLabel);

            string oldInstallationHash = LauncherState.Instance.GetInstallationHashForActiveCosimaServerUrl();
            // Both the stored hash and its folder must exist; a record without a folder leaves the
            // tile at NOT_DOWNLOADED.
            if (oldInstallationHash != null && Directory.Exists(Paths.GetInstallationPath(oldInstallationHash)))
            {
                // The stored hash must equal the hash for the tile's current client name and
                // server URL. If the configured client name changes, for example, the hashes
                // differ and the tile shows an update instead of READY.
                bool isAlreadyInstalled = GenerateInstallationHash(tileConfig.RichclientNameWithoutExtension, LauncherState.Instance.CosimaServerUrl).Equals(oldInstallationHash);
                if (isAlreadyInstalled)
                {
                    // The same installation must also match the blob's last-modified time before
                    // it counts as current.
                    isAlreadyInstalled = await IsInstalledRichclientUpToDate();
                }
                if (isAlreadyInstalled)
                {
                    (newState, tileContent) = GetMatchingInstalledRichclientState(tileContent);
                }
                else
                {
                    (newState, tileContent) = GetUpdateAvailableState(oldInstallationHash);
                }
            }

            log.InfoFormat("Detected rich client state: {0}", newState);
            currentState = newState;

            // READY shows the base tile icon, and the prepared indicator is dropped; every other
            // state shows the indicator chosen above.
            if (currentState == RichclientState.READY)
            {
                base.Content = getIcon();
            }
            else
            {
                base.Content = tileContent;
            }
        }

        /// <summary>
        /// Missing metadata returns false, which makes UpdateRichclientState offer an update.
        /// Metadata without a LastModified returns true, so no update can be detected.
        /// </summary>
        private async Task<bool> IsInstalledRichclientUpToDate()
        {
            BlobMetadata blobMetadata = await BlobDownloader.GetRichclientMetadata(tileConfig);
            if (blobMetadata == null)
            {
                return false;
            }
            else if (blobMetadata.LastModified == null)
            {
                log.Warn("Last modification time of the Rich Client is unknown, cannot check for an update");
                return true;
            }
            // Compares with the value AddRichclientInstallation stored for the active server URL.
            return blobMetadata.LastModified.Equals(LauncherState.Instance.GetLastModifiedForActiveCosimaServerUrl());
        }

        /// <summary>
        /// A non-empty checkout folder for the old hash gives UPDATE_WARNING, so a click asks
        /// before updating. Otherwise the result is UPDATE_AVAILABLE, which updates directly on
        /// click. Both activate the tile.
        /// </summary>
        private (RichclientState, object) GetUpdateAvailableState(string oldInstallationHash)
        {
            // PATH_RICHCLIENT_CHECKOUT is a format string whose placeholder takes the installation
            // hash.
            string richclientCheckoutFullPath = string.Format(Paths.PATH_RICHCLIENT_CHECKOUT, oldInstallationHash);
            if (Directory.Exists(richclientCheckoutFullPath) && Directory.EnumerateFileSystemEntries(richclientCheckoutFullPath).Any())
            {
                ActivateTile();
                log.InfoFormat("The checkout directory '{0}' is not empty", richclientCheckoutFullPath);
                Viewbox viewBoxIconUpdateWarning = DyIcons.GetDyIcon(DyIcon.UpdateWarning, TileUtils.BrushFromHexValue(tileConfig.FontColor));
                return (RichclientState.UPDATE_WARNING, GenerateIconIndicator(viewBoxIconUpdateWarning, Properties.Resources.UpdateAvailableText));
            }
            else
            {
                ActivateTile();
                Viewbox viewBoxIconUpdate = DyIcons.GetDyIcon(DyIcon.Update, TileUtils.BrushFromHexValue(tileConfig.FontColor));
                return (RichclientState.UPDATE_AVAILABLE, GenerateIconIndicator(viewBoxIconUpdate, Properties.Resources.UpdateAvailableText));
            }
        }

        /// <summary>
        /// Checks in priority order: pending fonts, then pending third-party software, then the
        /// XMAX version. Only an equal XMAX version yields READY.
        /// </summary>
        private (RichclientState, object) GetMatchingInstalledRichclientState(object defaultTileContent)
        {
            if (pendingFontsInstallation != null)
            {
                ActivateTile();
                Viewbox viewBoxIconFontsInstallationPending = DyIcons.GetDyIcon(DyIcon.Type, TileUtils.BrushFromHexValue(tileConfig.FontColor));
                return (RichclientState.FONTS_INSTALLATION_PENDING, GenerateIconIndicator(viewBoxIconFontsInstallationPending, Properties.Resources.FontsInstallationPendingLabel));
            } else if (pendingThirdPartySoftwareList != null && pendingThirdPartySoftwareList.Count > 0)
            {
                ActivateTile();
                Viewbox viewBoxSoftwareInstallationPending = DyIcons.GetDyIcon(DyIcon.Box, TileUtils.BrushFromHexValue(tileConfig.FontColor));
                return (RichclientState.THIRD_PARTY_INSTALLATIONS_PENDING, GenerateIconIndicator(viewBoxSoftwareInstallationPending, Properties.Resources.ThirdPartyInstallationsPendingLabel));
            } else { 
                // The detected XMAX state is also kept in currentXmaxState.
                currentXmaxState = DetectXmaxState();
                switch (currentXmaxState)
                {
                    case XmaxState.NOT_INSTALLED:
                    case XmaxState.INSTALLED_VERSION_HIGHER:
                    case XmaxState.INSTALLED_VERSION_LOWER:
                        ActivateTile();
                        Viewbox viewBoxIconXmaxIncompatible = DyIcons.GetDyIcon(DyIcon.XmaxError, TileUtils.BrushFromHexValue(tileConfig.FontColor));
                        return (RichclientState.XMAX_VERSION_INCOMPATIBLE, GenerateIconIndicator(viewBoxIconXmaxIncompatible, Properties.Resources.XmaxVersionIncompatibleLabel));
                    case XmaxState.INSTALLED_VERSION_EQUALS:
                        ActivateTile();
                        return (RichclientState.READY, defaultTileContent);
                    // Any XmaxState not listed above yields NOT_DOWNLOADED without activating the
                    // tile.
                    default:
                        return (RichclientState.NOT_DOWNLOADED, defaultTileContent);
                }
            }
        }

        /// <summary>
        /// Rewrites only the label at index 1 while Content is still a two-child indicator. After
        /// Content has been replaced, the callback does nothing. For example, 42 fills the text's
        /// {0} with 42.
        /// </summary>
        private void UpdateProgressText(string text, long progress)
        {
            if (Content is StackPanel stackPanel && stackPanel.Children.Count == 2 && stackPanel.Children[1] is Label label)
            {
                label.Content = string.Format(text, progress);
            }
        }

        /// <summary>
        /// Variant for third-party downloads: {0} receives the software id and {1} the percentage.
        /// </summary>
        private void UpdateProgressText(string text, string softwareId, long progress)
        {
            if (Content is StackPanel stackPanel && stackPanel.Children.Count == 2 && stackPanel.Children[1] is Label label)
            {
                label.Content = string.Format(text, softwareId, progress);
            }
        }

        /// <summary>
        /// Returns a pending installation only when a font blob exists and its content hash is not
        /// yet recorded as installed. It returns null otherwise, and on any exception, so lookup
        /// errors count as no fonts pending.
        /// </summary>
        private async Task<FontsInstallation> DetectFontsState()
        {

            try
            {
                (string blobName, string contentHash) = await GetFontFileBlobNameAndHash();
                if (blobName != null && contentHash != null && !LauncherState.Instance.AreFontsInstalled(contentHash))
                {
                    DateTime? lastModified = await BlobDownloader.GetLastModified(blobName, tileConfig);
                    // The store base URL is the SAS URL up to the first '?'. A null SAS URL
                    // becomes an empty string rather than throwing.
                    return new FontsInstallation((tileConfig.BlobSasUrl ?? "").Split('?')[0], blobName, contentHash, lastModified);
                }
            }
            catch (Exception e)
            {
                log.Error("Could not determine necessary font information", e);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Maps the project version to a font blob name. For example, "18.7-SNAPSHOT" becomes
        /// "18.7", minor 7 is at least 5, giving "fonts-18.5.zip"; "18.3" gives "fonts-18.0.zip".
        /// </summary>
        private async Task<(string, string)> GetFontFileBlobNameAndHash()
        {
            // targeted font file name: fonts-major.minor.zip as in fonts-18.0.zip
            // find out major.minor from project.version
            string installedVersion = tileConfig.ProjectVersion;
            // Split("-")[0] keeps everything before the first hyphen, not only the suffix.
            if (installedVersion.EndsWith("-SNAPSHOT"))
            {
                installedVersion = installedVersion.Split("-")[0];
            }

            Version semanticVersion;
            try
            {
                // A single-component version such as "18" makes the Version constructor throw
                // ArgumentException, so ".0" is appended, giving 18.0. A value that still fails
                // propagates, which DetectFontsState catches and ForceInstallFontsAsSystemFonts
                // does not.
                semanticVersion = new Version(installedVersion);
            }
            catch (Exception e) when (e is FormatException or ArgumentException)
            {
                semanticVersion = new Version(installedVersion + ".0");
            }
            log.InfoFormat("Semantic version is {0}", semanticVersion);

            // Minor versions are bucketed: 0 to 4 become 0, and 5 or above become 5.
            int minor = semanticVersion.Minor >= 5 ? 5 : 0;
            var versionCut = semanticVersion.Major + "." + minor;
            string blobName = "fonts-" + versionCut + ".zip";
            string contentHash = await BlobDownloader.GetContentHash(blobName, tileConfig);

            // Falls back to the unversioned fonts.zip when no version-specific blob has a content
            // hash.
            if (contentHash == null)
            {
                log.InfoFormat("Could not obtain font file '{0}' from store. Trying fallback fonts file 'fonts.zip'", blobName);
                blobName = "fonts.zip";
                contentHash = await BlobDownloader.GetContentHash(blobName, tileConfig);
            }

            if (contentHash != null)
            {
                log.InfoFormat("Found font file '{0}' in store.", blobName);
                return (blobName, contentHash);
            } else
            {
                log.InfoFormat("Could not obtain font file {0} from store.", blobName);
                log.Info("No fonts seem to be present for this container. Font status is OK");
                // (null, null) tells both callers there is no font file to install.
                return (null, null);
            }
        }

        /// <summary>
        /// Entry point used by the click and download flows; it does nothing when no fonts are
        /// pending.
        /// </summary>
        private async Task EnsurePendingFontsInstalled()
        {
            if (pendingFontsInstallation == null)
            {
                log.Info("There is no font installation to be done.");
                return;
            }
            await DownloadAndInstallPendingFonts();
        }

        /// <summary>
        /// Downloads the zip, installs the fonts for the user, and handles failures by offering a
        /// forced retry. Success is recorded, the zip deleted when complete, and the pending record
        /// cleared in every non-cancelled case.
        /// </summary>
        private async Task DownloadAndInstallPendingFonts()
        {
            if (pendingFontsInstallation == null)
            {
                return;
            }
            var blobInfo = await DownloadPendingFontFile();
            // INSTALLING is set after the download, so clicks stay ignored during installation
            // too.
            currentState = RichclientState.INSTALLING;
            Content = GenerateWorkingIndicator(Properties.Resources.InstallingFonts);
            // One timestamp serves as both the attempt time and, if everything installs, the
            // success time.
            DateTime fontsInstallDateTime = DateTime.Now;
            pendingFontsInstallation.LatestAttemptedInstallTime = fontsInstallDateTime;
            // First pass without the force flag; HandleFailedFontInstalls repeats it with the flag
            // set to true only after the user confirms.
            List<FontInstallInfo> installFontsInfo = await FontInstaller.InstallFontsFromZipFile(blobInfo?.DownloadPath, false);
            pendingFontsInstallation.InstallFontsInfo = installFontsInfo;
            // Persisted before the failure handling, so the attempt and its per-font results are
            // stored even if cancellation follows.
            LauncherState.Instance.UpdateFontsInstallation(pendingFontsInstallation);

            // A cancellation here leaves pendingFontsInstallation set, so the fonts still count as
            // pending.
            cancellationToken.ThrowIfCancellationRequested();
            await HandleFailedFontInstalls(blobInfo, fontsInstallDateTime);

            // Reads InstallFontsInfo, which HandleFailedFontInstalls may have replaced with the
            // forced results; a forced success was already persisted there.
            if (pendingFontsInstallation.InstallFontsInfo.All(fi => fi.IsInstalled()))
            {
                pendingFontsInstallation.FontsSuccessfullyInstalledTime = fontsInstallDateTime;
                LauncherState.Instance.UpdateFontsInstallation(pendingFontsInstallation);
                // at least one font was updated
                if (installFontsInfo.Any(fi => !fi.WasAlreadyInstalled()))
                {
                    await LauncherDialogs.Instance.ShowInfoMessage(Properties.Resources.FontsUpdatedInfoTitle, Properties.Resources.FontsUpdatedInfoText);
                }
            }


            // The zip is deleted only when every font is installed; otherwise it stays in the
            // download folder.
            if (pendingFontsInstallation.InstallFontsInfo.All(fi => fi.IsInstalled()))
            {
                if (!string.IsNullOrWhiteSpace(blobInfo?.DownloadPath))
                {
                    try { File.Delete(blobInfo.DownloadPath); }
                    catch (IOException e)
                    {
                        log.Error("Could not delete file "+blobInfo.DownloadPath, e);
                    }
                }
            }
            // Cleared even after failures, so no retry happens until DetectFontsState runs again.
            pendingFontsInstallation = null;

        }

        /// <summary>
        /// Returns at once when nothing is pending, the list is null, or every font installed.
        /// Otherwise it logs the failures and asks the user whether to force installation.
        /// </summary>
        private async Task HandleFailedFontInstalls(LauncherBlobInfo blobInfo, DateTime fontsInstallDateTime)
        {
            if (pendingFontsInstallation == null) { return; }
            var fontInstallationInfo = pendingFontsInstallation.InstallFontsInfo;
            if (fontInstallationInfo == null || fontInstallationInfo.All(fi => fi.IsInstalled()))
            {
                return;
            }
            LogFailedFontInstalls(fontInstallationInfo, blobInfo?.DownloadPath);

            // decide what to do next:
            bool forceFontInstallation;
            // A system-wide font of another version gets its own conflict text; any other failure
            // gets the general text.
            if (fontInstallationInfo.Any(fi => fi.Status == FontInstallStatus.OTHER_VERSION_INSTALLED_SYSTEMWIDE)) {
                forceFontInstallation = await LauncherDialogs.Instance.ShowConfirmDialog(Properties.Resources.FontsUpdateUnsuccessfulVersionConflictTitle,
                    Properties.Resources.FontsUpdateUnsuccessfulVersionConflictText);
            } else
            {
                forceFontInstallation = await LauncherDialogs.Instance.ShowConfirmDialog(Properties.Resources.FontsUpdateUnsuccessfulTitle, Properties.Resources.FontsUpdateUnsuccessfulText);
            }

            if (!forceFontInstallation)
            {
                return; // no further action here
            }
            else
            {
                // Forced retry from the same zip. The new list replaces the in-memory results, but
                // it is persisted only when every font installed; failures are just logged.
                var forcedFontInstallations = await FontInstaller.InstallFontsFromZipFile(blobInfo?.DownloadPath, true);
                pendingFontsInstallation.InstallFontsInfo = forcedFontInstallations;
                if (forcedFontInstallations.All(fi => fi.IsInstalled()))
                {
                    pendingFontsInstallation.FontsSuccessfullyInstalledTime = fontsInstallDateTime;
                    LauncherState.Instance.UpdateFontsInstallation(pendingFontsInstallation);
                } else
                {
                    LogFailedFontInstalls(forcedFontInstallations, blobInfo?.DownloadPath, true);
                }
            }
        }

        /// <summary>
        /// Logs the failed count, then each failure: version conflicts with name, version and file,
        /// and other failures with the entry's text plus any exception message.
        /// </summary>
        private static void LogFailedFontInstalls(List<FontInstallInfo> fontInstalls, string zipFilePath = "", bool system = false)
        {
            var failedFonts = fontInstalls.FindAll(fi => !fi.IsInstalled());
            log.ErrorFormat("Listing {0} fonts that could not be installed {1} from ZIP file '{2}' for the current user",
                failedFonts.Count,
                system?"as system font":" as user font ",
                zipFilePath);

            failedFonts.ForEach(failedFontInstall =>
            {
                if (failedFontInstall.Status == FontInstallStatus.OTHER_VERSION_INSTALLED_SYSTEMWIDE)
                {
                    log.ErrorFormat("Version Conflict: {0} is installed as system font, but is other version than suggested version {1}. {2} was installed for the user but system fonts take precedence. Conflict can be solved manually or by installing fonts systemwide.",
                        failedFontInstall.FontName,
                        failedFontInstall.FontVersion,
                        failedFontInstall.FontFileName);
                }
                else
                {
                    string exceptionMessage = failedFontInstall.FontInstallExceptionMessage;
                    log.ErrorFormat("{0}{1}",
                        failedFontInstall,
                        string.IsNullOrWhiteSpace(exceptionMessage) ? "" : " - " + exceptionMessage);
                }
            });
        }

        /// <summary>
        /// Builds a fresh pending record even when the current hash is already recorded as
        /// installed, so the menu item always reinstalls from the store.
        /// </summary>
        private async Task ForceInstallFontsAsSystemFonts()
        {
            (string blobName, string contentHash) = await GetFontFileBlobNameAndHash();
            if (blobName == null || contentHash == null)
            {
                log.Info("There is no font file in store to install");
                return;
            }
            DateTime? lastModified = await BlobDownloader.GetLastModified(blobName, tileConfig);
            pendingFontsInstallation = new FontsInstallation((tileConfig.BlobSasUrl ?? "").Split('?')[0], blobName, contentHash, lastModified);
            var blobInfo = await DownloadPendingFontFile();
            cancellationToken.ThrowIfCancellationRequested();
            currentState = RichclientState.INSTALLING;
            Content = GenerateWorkingIndicator(Properties.Resources.InstallingFonts);
            DateTime fontsInstallDateTime = DateTime.Now;
            pendingFontsInstallation.LatestAttemptedInstallTime = fontsInstallDateTime;
            // Both flags are set, unlike the first user-level pass in
            // DownloadAndInstallPendingFonts.
            var installedFonts = await FontInstaller.InstallFontsFromZipFile(blobInfo?.DownloadPath, true, true);
            // An empty result means nothing came back from the installer. In that case the pending
            // state is re-detected and the tile refreshed, without the info dialog.
            if (installedFonts.Count == 0)
            {
                pendingFontsInstallation = await DetectFontsState();
                await UpdateRichclientState();
            }
            else
            {
                pendingFontsInstallation.InstallFontsInfo = installedFonts;
                LauncherState.Instance.UpdateFontsInstallation(pendingFontsInstallation);
                if (!installedFonts.All(fi => fi.IsInstalled()))
                {
                    log.Error("Not all fonts are considered to be installed even after forced system-wide install");
                    LogFailedFontInstalls(installedFonts);
                } else
                {
                    pendingFontsInstallation.FontsSuccessfullyInstalledTime = fontsInstallDateTime;
                    LauncherState.Instance.UpdateFontsInstallation(pendingFontsInstallation);
                }
                pendingFontsInstallation = null; // no matter if installation worked---we won't try again
                await UpdateRichclientState();
                await LauncherDialogs.Instance.ShowInfoMessage(Properties.Resources.FontsUpdatedInfoTitle, Properties.Resources.FontsUpdatedInfoText);
            }
        }

        /// <summary>
        /// Returns null when nothing is pending. Callers pass blobInfo?.DownloadPath onward, so a
        /// missing download reaches the installer as a null path.
        /// </summary>
        private async Task<LauncherBlobInfo> DownloadPendingFontFile()
        {
            if (pendingFontsInstallation == null)
            {
                log.Error("There is no font installation information.");
                return null;
            }
            // The tile is deactivated and DOWNLOADING set, so clicks are ignored while the fonts
            // zip downloads.
            DeactivateTile();
            currentState = RichclientState.DOWNLOADING;
            Content = GenerateWorkingIndicator(string.Format(Properties.Resources.DownloadingFontsText, 0));
            BlobDownloader blobDownloader = new BlobDownloader()
            {
                OnDownloadProgress = (a, progress) =>
                {
                    long percentProgress = ((DownloadProgressEventArgs)progress).ProgressPercent;
                    UpdateProgressText(Properties.Resources.DownloadingFontsText, percentProgress);
                }
            };
            cancellationToken.ThrowIfCancellationRequested();
            var blobInfo = await blobDownloader.DownloadFontsZip(pendingFontsInstallation.FontsBlobName, tileConfig);
            // A cancellation after the download leaves the zip in the download folder.
            cancellationToken.ThrowIfCancellationRequested();
            return blobInfo;
        }

        /// <summary>
        /// ThirdPartyInstaller picks the subset of the configured list still to be installed; a
        /// non-zero count is logged.
        /// </summary>
        private async Task<List<ThirdPartySoftware>> DetectThirdPartySoftwareState()
        {
            var installer = new ThirdPartyInstaller(cancellationToken);
            List<ThirdPartySoftware> installables = await installer.ObtainPendingThirdPartySoftware(thirdPartySoftwareList);
            if (installables.Count != 0)
            {
                log.InfoFormat("{0} third party applications to be installed", installables.Count);
            }
            return installables;
        }

        /// <summary>
        /// Passes the full configured list, so already installed software goes through the
        /// installer again.
        /// </summary>
        private async Task ForceInstallThirdPartySoftware()
        {
            log.InfoFormat("Force reinstallation of all third party software started {0}", thirdPartySoftwareList.Count);
            await InternalInstallSoftware(thirdPartySoftwareList);
            log.Info("Completed force reinstall of third party software.");

        }

        /// <summary>
        /// The closing log reads the field after InternalInstallSoftware has re-detected it, so its
        /// count is what is still pending, not what was installed.
        /// </summary>
        private async Task InstallPendingThirdPartySoftware()
        {
            if (pendingThirdPartySoftwareList != null && pendingThirdPartySoftwareList.Count > 0)
            {
                log.InfoFormat("Started installation of {0} third party components.", pendingThirdPartySoftwareList.Count);
                await InternalInstallSoftware(pendingThirdPartySoftwareList);
                log.InfoFormat("Completed installation of {0} third party components", pendingThirdPartySoftwareList.Count);
            }
        }

        /// <summary>
        /// Used inside the download pipeline; it logs and returns when nothing is pending.
        /// </summary>
        private async Task EnsurePendingThirdPartySoftwareInstalled()
        {
            if (pendingThirdPartySoftwareList == null || pendingThirdPartySoftwareList.Count == 0)
            {
                log.Info("There is no third party software installation to be done.");
                return;
            }
            await InstallPendingThirdPartySoftware();
        }

        /// <summary>
        /// Each installer callback sets currentSoftwareId and replaces Content with a fresh
        /// indicator. The progress callback captures the same variable, so its text always names
        /// the software currently being processed.
        /// </summary>
        internal async Task InternalInstallSoftware(List<ThirdPartySoftware> softwareToInstall)
        {
            DeactivateTile();
            string currentSoftwareId = "";

            ThirdPartyInstaller installer = new ThirdPartyInstaller(cancellationToken);
            installer.OnDownloadStarted = (installer, softwareInfo) =>
            {
                currentSoftwareId = ((ThirdPartySoftwareEventArgs)softwareInfo).ThirdPartySoftwareId;
                Content = GenerateWorkingIndicator(string.Format(Properties.Resources.DownloadingThirdPartySoftwareText, currentSoftwareId, 0));
            };
            installer.OnDownloadProgress = (a, progress) =>
            {
                long percentProgress = ((DownloadProgressEventArgs)progress).ProgressPercent;
                UpdateProgressText(Properties.Resources.DownloadingThirdPartySoftwareText, currentSoftwareId, percentProgress);
            };
            installer.OnUninstallStarted = (installer, softwareInfo) =>
            {
                currentSoftwareId = ((ThirdPartySoftwareEventArgs)softwareInfo).ThirdPartySoftwareId;
                Content = GenerateWorkingIndicator(string.Format(Properties.Resources.UninstallingThirdPartySoftwareText, currentSoftwareId));
            };
            installer.OnInstallationStarted = (installer, softwareInfo) =>
            {
                currentSoftwareId = ((ThirdPartySoftwareEventArgs)softwareInfo).ThirdPartySoftwareId;
                Content = GenerateWorkingIndicator(string.Format(Properties.Resources.InstallingThirdPartySoftwareText, currentSoftwareId));
            };
            cancellationToken.ThrowIfCancellationRequested();
            var installationsResult = await installer.InstallThirdPartySoftware(softwareToInstall);

            // Each returned result is stored via AddOrUpdateThirdPartySoftwareInstallation before
            // pending detection runs again.
            installationsResult.ForEach(installation => LauncherState.Instance.AddOrUpdateThirdPartySoftwareInstallation(installation));
            cancellationToken.ThrowIfCancellationRequested();
            // Re-detecting and refreshing lets the tile move on to the XMAX check or READY, or
            // keep THIRD_PARTY_INSTALLATIONS_PENDING for anything still missing.
            pendingThirdPartySoftwareList = await DetectThirdPartySoftwareState();
            await UpdateRichclientState();
        }

        /// <summary>
        /// Reads the installed version from the registry by display name. It counts as EQUALS when
        /// the global override is set, when the allowed list is empty, or when the version matches
        /// an entry exactly as a string.
        /// </summary>
        private XmaxState DetectXmaxState()
        {

            string xmaxVersion = RegistryAccess.GetInstalledSoftwareVersion(LauncherConstants.XMAX_DISPLAY_NAME);
            if (xmaxVersion != null)
            {
                log.InfoFormat("XMAX version: {0}", xmaxVersion);
                // The global LauncherState setting overrides every tile's allowed list.
                if (LauncherState.AllXmaxVersionsAllowed)
                {
                    return XmaxState.INSTALLED_VERSION_EQUALS;
                }
                else if (tileConfig.AllowedXmaxVersions.Length > 0 && !Array.Exists(tileConfig.AllowedXmaxVersions, element => element.Equals(xmaxVersion)))
                {
                    // Reached only for a non-empty allowed list that lacks the installed version;
                    // the version is then compared with the first allowed entry.
                    log.InfoFormat("XMAX version '{0}' not in tile configuration ({1})", xmaxVersion, string.Join(", ", tileConfig.AllowedXmaxVersions));
                    // When both strings parse as Version, a numeric comparison is used; otherwise
                    // string.Compare decides. For "10.0.2" against "9.1", the numeric comparison
                    // gives HIGHER, whereas a string comparison would give LOWER.
                    if (Version.TryParse(xmaxVersion, out Version? installedVersion) && Version.TryParse(tileConfig.AllowedXmaxVersions[0], out Version? allowedVersion)
                        ? installedVersion > allowedVersion
                        : string.Compare(xmaxVersion, tileConfig.AllowedXmaxVersions[0]) > 0)
                    {
                        log.InfoFormat("XMAX state: {0}", XmaxState.INSTALLED_VERSION_HIGHER);
                        return XmaxState.INSTALLED_VERSION_HIGHER;
                    }
                    log.InfoFormat("XMAX state: {0}", XmaxState.INSTALLED_VERSION_LOWER);
                    return XmaxState.INSTALLED_VERSION_LOWER;
                }
                log.InfoFormat("XMAX state: {0}", XmaxState.INSTALLED_VERSION_EQUALS);
                return XmaxState.INSTALLED_VERSION_EQUALS;
            }
            log.InfoFormat("XMAX state: {0}", XmaxState.NOT_INSTALLED);
            // No registry entry with that display name counts as NOT_INSTALLED.
            return XmaxState.NOT_INSTALLED;
        }

        /// <summary>
        /// NOT_INSTALLED downloads and installs XMAX. HIGHER or LOWER asks whether to uninstall;
        /// Affirmative uninstalls and retries, Negative starts the client anyway. EQUALS does
        /// nothing.
        /// </summary>
        private async Task EnsureValidXmaxVersion()
        {
            currentXmaxState = DetectXmaxState();

            switch (currentXmaxState)
            {
                case XmaxState.NOT_INSTALLED:
                    await DownloadAndInstallXmax();
                    break;
                case XmaxState.INSTALLED_VERSION_HIGHER:
                case XmaxState.INSTALLED_VERSION_LOWER:
                    // The incompatible indicator is shown before the dialog so the tile matches
                    // the question being asked.
                    Viewbox viewBoxIconXmaxIncompatible = DyIcons.GetDyIcon(DyIcon.XmaxError, TileUtils.BrushFromHexValue(tileConfig.FontColor));
                    base.Content = GenerateIconIndicator(viewBoxIconXmaxIncompatible, Properties.Resources.XmaxVersionIncompatibleLabel);
                    MessageDialogResult dialogResult = await LauncherDialogs.Instance.ShowUninstallXmaxWarning(currentXmaxState);
                    if (dialogResult == MessageDialogResult.Affirmative)
                    {
                        // Without a product GUID in the registry nothing is uninstalled, and an
                        // Affirmative answer then has no further effect.
                        string productKey = RegistryAccess.GetInstalledSoftwareGUID(LauncherConstants.XMAX_DISPLAY_NAME);
                        if (!string.IsNullOrWhiteSpace(productKey))
                        {
                            object content = base.Content;
                            base.Content = GenerateWorkingIndicator(Properties.Resources.UninstallingXmaxText);
                            // Runs on a worker thread, so the UI stays responsive while the script
                            // runs for up to two hours.
                            await Task.Run(() => UninstallXmax(productKey));
                            base.Content = content;
                            currentXmaxState = DetectXmaxState();
                            switch (currentXmaxState)
                            {
                                case XmaxState.NOT_INSTALLED:
                                    await DownloadAndInstallXmax();
                                    break;
                                default:
                                    // If XMAX is still installed after the uninstall, this
                                    // recurses and prompts again; the recursion ends when the user
                                    // declines or the version fits.
                                    await EnsureValidXmaxVersion();
                                    break;
                            }
                        }
                    }
                    if (dialogResult == MessageDialogResult.Negative)
                    {
                        // Negative starts the client with the mismatching XMAX version left in
                        // place.
                        StartRichClient();
                    }
                    break;
            }
        }

        /// <summary>
        /// reportLicenseMissing is passed on to DownloadXmaxLicense. The forced reinstall passes
        /// false, so license fetch errors are logged but not shown.
        /// </summary>
        private async Task DownloadAndInstallXmax(bool reportLicenseMissing = true)
        {
            Content = GenerateWorkingIndicator(string.Format(Properties.Resources.DownloadingXmaxText, 0));
            tilesUserControl.SetIsEnabledRefreshButton(false);
            DeactivateTile();

            try
            {
                BlobDownloader blobDownloader = new BlobDownloader()
                {
                    OnDownloadProgress = (a, progress) =>
                    {
                        long percentProgress = ((DownloadProgressEventArgs)progress).ProgressPercent;
                        UpdateProgressText(Properties.Resources.DownloadingXmaxText, percentProgress);
                    }
                };
                cancellationToken.ThrowIfCancellationRequested();
                BlobDownloadResult download = await blobDownloader.DownloadXmax(tileConfig);

                // A null Info means the download failed. A NotFound status selects the text saying
                // the storage file is missing.
                if (download.Info == null)
                {
                    await UpdateRichclientState();
                    string additionalInfo = (download.Status == BlobDownloadStatus.NotFound) ? Properties.Resources.XmaxDownloadFailedStorageFileNotFoundText : Properties.Resources.XmaxDownloadFailedText;
                    LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.XmaxDownloadFailedTitle, additionalInfo);
                } else {
                    Content = GenerateWorkingIndicator(Properties.Resources.InstallingXmaxText);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Null means extraction failed; the state is recomputed and an error shown,
                    // and this return skips EmptyDownloadDirectory.
                    var extractPath = await ExtractXMAXZip(download.Info.DownloadPath);
                    if (extractPath == null)
                    {
                        await UpdateRichclientState();
                        LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.XmaxDownloadFailedTitle, Properties.Resources.XmaxDownloadFailedText);
                        return;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // The license for the first allowed version is written to the top of the
                    // extract folder before the installer runs.
                    await DownloadXmaxLicense(tileConfig.AllowedXmaxVersions[0], extractPath, reportLicenseMissing);

                    // handover to install XMAX
                    string[] msiFilesInFolder = Directory.GetFiles(extractPath, "*.msi", SearchOption.AllDirectories);
                    // Exactly one .msi must exist anywhere below the extract folder. Otherwise the
                    // tile is marked XMAX_VERSION_INCOMPATIBLE and an InvalidOperationException is
                    // thrown. That exception is not caught here, so it also skips
                    // EmptyDownloadDirectory.
                    if (msiFilesInFolder.Length == 1)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Waits on a worker thread for the installer to finish, then recomputes
                        // the state from the registry.
                        await Task.Run(() => InstallXmax(msiFilesInFolder));
                        await UpdateRichclientState();
                    }
                    else
                    {
                        currentState = RichclientState.XMAX_VERSION_INCOMPATIBLE;
                        tilesUserControl.SetIsEnabledRefreshButton(true);
                        Viewbox viewBoxIconXmaxIncompatible = DyIcons.GetDyIcon(DyIcon.XmaxError, TileUtils.BrushFromHexValue(tileConfig.FontColor));
                        Content = GenerateIconIndicator(viewBoxIconXmaxIncompatible, Properties.Resources.XmaxVersionIncompatibleLabel);
                        throw new InvalidOperationException("XMAX Installer file cannot be determined unambigously in " + extractPath);
                    }
                }
                EmptyDownloadDirectory();
            } catch (OperationCanceledException e) {
                log.Warn("Downloading and installing XMAX was cancelled by user navigation", e);
            }
        }

        /// <summary>
        /// Fetches the license with the current access token. Two exception types are logged and
        /// optionally shown; any other exception propagates to DownloadAndInstallXmax.
        /// </summary>
        private static async Task DownloadXmaxLicense(string targetVersion, string targetLocation, bool reportLicenseMissing = true)
        {
            XmaxLicenseResult xmaxLicenseResult = null;
            try
            {
                xmaxLicenseResult = await LauncherHttpClient.GetXmaxLicense(targetVersion, OidcUserAuthentication.Instance.AccessToken);
            }
            catch (Exception e) when (e is LoadingXmaxLicenseException or ResourceAccessNotAllowedException)
            {
                log.Error(e.Message);
                if (reportLicenseMissing)
                {
                    await LauncherDialogs.Instance.ShowErrorMessage(Properties.Resources.ErrorWhileLoadingXmaxLicenseTitle, e.Message);
                }
            }

            if (xmaxLicenseResult != null)
            {
                // The license arrives base64-encoded; it is decoded and written as text, and
                // WriteAllTextAsync replaces any existing file at that path.
                string decodedLicense = TileUtils.DecodeBase64(xmaxLicenseResult.License);
                string licensePath = $"{targetLocation}{Path.DirectorySeparatorChar}{LauncherConstants.XMAX_LICENSE_NAME}";
                await File.WriteAllTextAsync(licensePath, decodedLicense);
                log.InfoFormat("Wrote license to file {0}", licensePath);
            }
        }

        /// <summary>
        /// Uses the first array entry; the caller only gets here when the array has exactly one
        /// .msi.
        /// </summary>
        private static void InstallXmax(string[] msiFilesInFolder)
        {
            string msiExec = msiFilesInFolder[0];
            log.InfoFormat("Found XMAX .msi Installer {0}", msiExec);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = false;
            startInfo.FileName = Paths.PATH_EXECUTABLE_MSIEXEC;
            startInfo.WorkingDirectory = Paths.PATH_INSTALLATION;
            // Runs msiexec with "/i" and the quoted package path, so paths with spaces stay one
            // argument; no quiet switch is given.
            startInfo.Arguments = "/i \"" + msiExec + "\"";

            log.InfoFormat("Installation of {0} started", msiExec);
            Process process = Process.Start(startInfo);
            // Waits at most 7,200,000 ms, which is two hours. A null process skips the wait, and
            // the method returns either way.
            process?.WaitForExit(7200000);
            log.InfoFormat("Installation of {0} ended", msiExec);
        }

        /// <summary>
        /// The product key must parse as a Guid before it is written into the script; any other
        /// value is logged and nothing runs.
        /// </summary>
        private static void UninstallXmax(string productKey)
        {
            if (!Guid.TryParse(productKey, out _))
            {
                log.ErrorFormat("Product key {0} is not a valid product code, XMAX is not uninstalled", productKey);
                return;
            }

            // The script lives under a fixed name in the temp folder and is rewritten on every
            // call.
            string exePath = Path.GetTempPath() + "uninstallXmax.bat";

            // Three commands: a quiet msiexec uninstall that suppresses reboots, a forced deletion
            // of a registry key, and deletion of a license file if it exists; the script then
            // exits.
            string commands = Paths.PATH_EXECUTABLE_MSIEXEC + " /x " + productKey + " /quiet /norestart\n"
                + "reg delete HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\SoftQuad\\XMetaL\\JSLS2\\XMAX /f\n"
                + "IF EXIST \"C:\\ProgramData\\SoftQuad\\XMetaL\\JSLS2\\XMAX.lic\" DEL /F \"C:\\ProgramData\\SoftQuad\\XMetaL\\JSLS2\\XMAX.lic\"\n"
                + "exit";

            File.WriteAllText(exePath, commands);

            // The "runas" verb needs UseShellExecute set to true and asks for elevation; the
            // window is hidden.
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = exePath,
                Verb = "runas"
            };

            log.InfoFormat("Uninstallation of {0} started", productKey);
            try
            {
                Process process = Process.Start(startInfo);
                process?.WaitForExit(7200000);
                log.InfoFormat("Uninstallation of software with product key {0} finished", productKey);
            } catch (System.ComponentModel.Win32Exception e)
            {
                log.Error("Error uninstalling XMAX", e);
            }

        }

        /// <summary>
        /// Needs a non-empty AllowedXmaxVersions, whose first entry is the version offered. The
        /// confirm text depends on whether license info for that version is returned.
        /// </summary>
        private async Task ForceReinstallXmax()
        {
            if (tileConfig.AllowedXmaxVersions.Length == 0)
            {
                log.Error("AllowedXmaxVersions is empty.");
                return;
            }

            string recommendedVersion = tileConfig.AllowedXmaxVersions[0];
            XmaxLicenseInfoResult licenseInfo = await LauncherHttpClient.GetXmaxLicenseInfo(recommendedVersion, OidcUserAuthentication.Instance.AccessToken);
            // Null license info selects the message variant that warns no license is available;
            // the reinstall can still go ahead.
            bool hasValidLicense = licenseInfo != null;
            string containerMessage = string.Format(hasValidLicense ? Properties.Resources.ForceReInstallXmaxText : Properties.Resources.ForceReInstallXmaxTextNoLicense, recommendedVersion);
            bool promptResult = await LauncherDialogs.Instance.ShowConfirmDialog(Properties.Resources.ForceReInstallXmaxMenuItem, containerMessage);
            if (!promptResult)
            {
                return;
            }

            // Uninstalls only when the registry lists a product GUID, showing a progress ring
            // meanwhile and restoring the previous Content afterwards.
            string productKey = RegistryAccess.GetInstalledSoftwareGUID(LauncherConstants.XMAX_DISPLAY_NAME);
            if (!string.IsNullOrWhiteSpace(productKey))
            {
                object content = base.Content;
                base.Content = GenerateWorkingIndicator(Properties.Resources.UninstallingXmaxText);
                await Task.Run(() => UninstallXmax(productKey));
                base.Content = content;
                currentXmaxState = DetectXmaxState();
            }
            // The registry is read again, and XMAX is reinstalled only when no GUID remains. If
            // the uninstall failed or was declined, nothing is installed.
            productKey = RegistryAccess.GetInstalledSoftwareGUID(LauncherConstants.XMAX_DISPLAY_NAME);
            if (productKey == null)
            {
                await DownloadAndInstallXmax(false);
            }
            DetectXmaxState();

            // Update Richclient state to display right options
            await UpdateRichclientState();
        }
    }
}
