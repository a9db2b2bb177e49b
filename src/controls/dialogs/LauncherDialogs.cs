using Launcher.controls.tiles;
using Launcher.data.enums;
using log4net;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro.SimpleChildWindow;
using System.Windows;

namespace Launcher.controls.dialogs
{
    /// <summary>
    /// Shows the launcher's message dialogs and child windows over the main window.
    /// </summary>
    internal class LauncherDialogs
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LauncherDialogs));

        public static LauncherDialogs Instance { get; } = new LauncherDialogs();

        /// <summary>
        /// Raised when the launcher is reset to the server input, so that running work can be cancelled.
        /// </summary>
        public static event EventHandler? OnLauncherReset;

        private LauncherDialogs()
        {
        }

        internal static void NotifyLauncherReset(object sender)
        {
            OnLauncherReset?.Invoke(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Shows an error message; resets the launcher afterwards if <paramref name="resetLauncher"/> is set.
        /// </summary>
        public async Task ShowErrorMessage(string title, string text, bool resetLauncher = false)
        {
            log.ErrorFormat("{0}: {1}", title, text);
            await ShowMessage(title, text, MessageDialogStyle.Affirmative);
            if (resetLauncher)
            {
                Application.Current.Dispatcher.Invoke(() => MainWindow.Reset());
            }
        }

        public async Task ShowInfoMessage(string title, string text)
        {
            await ShowMessage(title, text, MessageDialogStyle.Affirmative);
        }

        public async Task<bool> ShowConfirmDialog(string title, string text)
        {
            return await ShowMessage(title, text, MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings
            {
                AffirmativeButtonText = Properties.Resources.CommonLabelConfirm,
                NegativeButtonText = Properties.Resources.CommonLabelCancel
            }) == MessageDialogResult.Affirmative;
        }

        /// <summary>
        /// Shows an error message with a button for an alternative action; true if the user chose that action.
        /// </summary>
        public async Task<bool> ShowErrorMessageWithAlternativeAction(string title, string text, string alternativeActionLabel)
        {
            return await ShowMessage(title, text, MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings
            {
                AffirmativeButtonText = alternativeActionLabel,
                NegativeButtonText = Properties.Resources.CommonLabelClose
            }) == MessageDialogResult.Affirmative;
        }

        /// <summary>
        /// Asks whether to start the current rich client (Affirmative) or to update it now (Negative).
        /// </summary>
        public Task<MessageDialogResult> ShowUpdateWarningDialog()
        {
            return ShowMessage(Properties.Resources.UpdateWarningTitle, Properties.Resources.UpdateWarningText,
                MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, new MetroDialogSettings
                {
                    AffirmativeButtonText = Properties.Resources.UpdateWarningStartCurrentLabel,
                    NegativeButtonText = Properties.Resources.UpdateWarningUpdateNowLabel,
                    FirstAuxiliaryButtonText = Properties.Resources.UpdateWarningCancelLabel
                });
        }

        /// <summary>
        /// Asks whether to uninstall the installed XMAX (Affirmative) or to start the rich client anyway (Negative).
        /// </summary>
        public Task<MessageDialogResult> ShowUninstallXmaxWarning(XmaxState xmaxState)
        {
            string text = xmaxState == XmaxState.INSTALLED_VERSION_HIGHER
                ? Properties.Resources.UninstallHigherXmaxDialogText
                : Properties.Resources.UninstallLowerXmaxDialogText;
            return ShowMessage(Properties.Resources.UninstallXmaxDialogTitle, text,
                MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, new MetroDialogSettings
                {
                    AffirmativeButtonText = Properties.Resources.UninstallXmaxDialogUninstall,
                    NegativeButtonText = Properties.Resources.UninstallXmaxDialogStartNow,
                    FirstAuxiliaryButtonText = Properties.Resources.UninstallXmaxDialogCancel
                });
        }

        /// <summary>
        /// Tells the user that the rich client is still running.
        /// </summary>
        public Task ShowRichclientRunningWarning(RichclientState richclientState)
        {
            return richclientState == RichclientState.XMAX_VERSION_INCOMPATIBLE
                ? ShowInfoMessage(Properties.Resources.RichclientRunningWarningXmaxVersionIncompatibleTitle, Properties.Resources.RichclientRunningWarningXmaxVersionIncompatibleText)
                : ShowInfoMessage(Properties.Resources.RichclientRunningWarningUpdateTitle, Properties.Resources.RichclientRunningWarningUpdateText);
        }

        /// <summary>
        /// Shows the dialog to update the COSIMA licence; completes when it is closed.
        /// </summary>
        public Task ShowUpdateCosimaLicenseWindow()
        {
            return Application.Current.Dispatcher.Invoke(() =>
                MainWindow.ShowChildWindowAsync(new UpdateCosimaLicenseDialog(MainWindow.ActualWidth * 0.8, MainWindow.ActualHeight * 0.8)));
        }

        private static MainWindow MainWindow => (MainWindow)Application.Current.MainWindow;

        private static Task<MessageDialogResult> ShowMessage(string title, string text, MessageDialogStyle style, MetroDialogSettings? settings = null)
        {
            return Application.Current.Dispatcher.Invoke(() => MainWindow.ShowMessageAsync(title, text, style, settings ?? new MetroDialogSettings
            {
                AffirmativeButtonText = Properties.Resources.CommonLabelOK
            }));
        }
    }
}
