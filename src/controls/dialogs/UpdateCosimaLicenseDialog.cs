/*
 * Modal child window where the user pastes or loads license text and submits it with the current
 * access token through LauncherHttpClient.UpdateCosimaLicense. The constructor sets the window
 * chrome and calls InitUi, which builds a four-row grid and wires the handlers. The text box,
 * status label and three buttons are fields because ConfirmButton_Click and its two outcome
 * methods change them later. Confirm stays disabled until the box holds something other than its
 * placeholder. Success swaps cancel and confirm for a close button; failure shows red status and
 * re-enables confirm.
 */
using log4net;
using Launcher.data.persistent;
using Launcher.http;
using Launcher.util;
using MahApps.Metro.SimpleChildWindow;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Launcher.controls.dialogs
{
    class UpdateCosimaLicenseDialog : ChildWindow
    {
        static readonly ILog log = LogManager.GetLogger(typeof(UpdateCosimaLicenseDialog));

        /// <summary>
        /// Assigned in InitUi and read by the file button handler, the text box handlers and
        /// ConfirmButton_Click.
        /// </summary>
        private TextBox licenseKeyTextBox;
        private Button confirmButton;
        private Button cancelButton;
        /// <summary>
        /// Shares a grid column with confirmButton and starts collapsed until
        /// OnLicenseUpdatedSuccessfully shows it.
        /// </summary>
        private Button closeButton;
        private TextBlock statusLabelTextBlock;


        public UpdateCosimaLicenseDialog(double dialogWidth, double dialogHeight)
        {
            // The resource is a format string that has the server URL from LauncherState inserted
            // into it.
            Title = string.Format(Properties.Resources.UpdateCosimaLicenseDialogTitle, LauncherState.Instance.CosimaServerUrl);
            TitleBarBackground = (SolidColorBrush)Application.Current.Resources["default-bg"];
            IsModal = true;
            ShowCloseButton = true;
            BorderThickness = new Thickness(0);
            ChildWindowWidth = dialogWidth;
            ChildWindowHeight = dialogHeight;
            CloseByEscape = true;

            // Must run after the window settings above, and it assigns every field the handlers
            // rely on.
            InitUi();
        }

        private void InitUi()
        {
            var grid = new Grid();
            Content = grid;
            // For Auto rows the numeric value is ignored, so rows 0, 1 and 3 size to their content
            // while the Star row 2 takes all remaining height.
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0, GridUnitType.Auto) });         // Header label
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(20, GridUnitType.Auto) });       // File picker row
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });      // License textbox
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(0, GridUnitType.Auto) });        // Buttons row

            // HEADER LABEL
            var headerLabelTextBlock = new TextBlock()
            {
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                Text = Properties.Resources.UpdateLicenseHeader,
                Margin = new Thickness(5)
            };
            Grid.SetRow(headerLabelTextBlock, 0);
            grid.Children.Add(headerLabelTextBlock);
            
            // FILE PICKER
            var filePickerGrid = new Grid() { Margin = new Thickness(5) };
            {
                filePickerGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                filePickerGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(140, GridUnitType.Pixel) });

                // Disabled so it only displays the chosen path; the user cannot type a path into
                // it.
                var filePathTextBox = new TextBox()
                {
                    IsEnabled = false,
                    FontSize = LauncherConstants.DEFAULT_FONT_SIZE,
                    TextWrapping = TextWrapping.NoWrap,
                    Text = Properties.Resources.UpdateLicenseFilePathPlaceholder,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                Grid.SetColumn(filePathTextBox, 0);
                filePickerGrid.Children.Add(filePathTextBox);

                var fileButton = new Button()
                {
                    IsEnabled = true,
                    Content = Properties.Resources.UpdateLicenseChooseFileButton
                };
                // The picker returns an empty string when cancelled, which the whitespace check
                // treats as no selection.
                fileButton.Click += (s, e) =>
                {
                    var filePath = ShowCosimaLicenseFilePicker();
                    if (string.IsNullOrWhiteSpace(filePath))
                    {
                        log.Info("Did not select a file path in file picker");
                        return;
                    }

                    filePathTextBox.Text = filePath;
                    // The whole file content replaces the license text, which fires TextChanged
                    // and so enables confirm unless that content is blank or equals the
                    // placeholder.
                    licenseKeyTextBox.Text = System.IO.File.ReadAllText(filePath);
                };
                Grid.SetColumn(fileButton, 1);
                filePickerGrid.Children.Add(fileButton);
            }
            Grid.SetRow(filePickerGrid, 1);
            grid.Children.Add(filePickerGrid);

            // LICENSE KEY TEXTBOX
            licenseKeyTextBox = new TextBox()
            {
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                Margin = new Thickness(5)
            };
            // The placeholder is stored as real text in the box, so the focus and text handlers
            // must compare against it to tell it apart from input.
            var licenseKeyPlaceholderText = Properties.Resources.UpdateLicenseKeyPlaceholder;
            // This assignment runs before the TextChanged handler is attached, which matters
            // because confirmButton is not created until the buttons row below.
            licenseKeyTextBox.Text = licenseKeyPlaceholderText;
            // Clears the box only while it still shows the placeholder after trimming, so real
            // input survives refocusing.
            licenseKeyTextBox.GotFocus += (a, b) =>
            {
                if (licenseKeyTextBox.Text.Trim().Equals(licenseKeyPlaceholderText))
                {
                    licenseKeyTextBox.Text = "";
                    licenseKeyTextBox.Focus();
                }
            };
            // Putting the placeholder back into an empty or whitespace-only box fires TextChanged,
            // which then disables confirm.
            licenseKeyTextBox.LostFocus += (a, b) =>
            {
                if (String.IsNullOrWhiteSpace(licenseKeyTextBox.Text))
                {
                    licenseKeyTextBox.Text = licenseKeyPlaceholderText;
                }
            };
            // Example: text of two spaces or the placeholder keeps confirm disabled, while any
            // other non-blank text such as "ABC" enables it.
            licenseKeyTextBox.TextChanged += (a, b) =>
            {
                confirmButton.IsEnabled = !String.IsNullOrWhiteSpace(licenseKeyTextBox.Text) && !licenseKeyTextBox.Text.Trim().Equals(licenseKeyPlaceholderText);
            };
            Grid.SetRow(licenseKeyTextBox, 2);
            grid.Children.Add(licenseKeyTextBox);

            // BUTTONS ROW
            var buttonsGrid = new Grid() { Margin = new Thickness(5) };
            {
                // The status label takes the leftover width, and cancel and confirm or close each
                // get 140 pixels.
                buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(140, GridUnitType.Pixel) });
                buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(140, GridUnitType.Pixel) });

                statusLabelTextBlock = new TextBlock();
                statusLabelTextBlock.Text = String.Empty;
                statusLabelTextBlock.TextWrapping = TextWrapping.Wrap;
                statusLabelTextBlock.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(statusLabelTextBlock, 0);
                buttonsGrid.Children.Add(statusLabelTextBlock);

                cancelButton = new Button()
                {
                    Content = Properties.Resources.CommonLabelCancel
                };
                cancelButton.Click += (a, b) =>
                {
                    Close();
                };
                Grid.SetColumn(cancelButton, 1);
                buttonsGrid.Children.Add(cancelButton);

                confirmButton = new Button()
                {
                    Content = Properties.Resources.CommonLabelConfirm,
                    IsEnabled = false
                };
                confirmButton.Click += ConfirmButton_Click;
                // Confirm and close share column 2, and the outcome methods keep only one of them
                // visible at a time.
                Grid.SetColumn(confirmButton, 2);
                buttonsGrid.Children.Add(confirmButton);

                closeButton = new Button()
                {
                    Content = Properties.Resources.CommonLabelClose,
                    Visibility = Visibility.Collapsed,
                };
                closeButton.Click += (a, b) =>
                {
                    Close();
                };
                Grid.SetColumn(closeButton, 2);
                buttonsGrid.Children.Add(closeButton);
            }
            Grid.SetRow(buttonsGrid, 3);
            grid.Children.Add(buttonsGrid);
        }

        private static string ShowCosimaLicenseFilePicker()
        {
            // FilterIndex is 1-based, so the .license filter is preselected.
            var fileDialog = new OpenFileDialog()
            {
                Filter = "License Files (*.license)|*.license|All Files (*.*)|*.*",
                FilterIndex = 1,
                Multiselect = false,
                Title = Properties.Resources.UpdateLicenseFilePickerTitle
            };

            // ShowDialog returns a nullable bool; comparing with true treats both false and null
            // as cancellation.
            if (fileDialog.ShowDialog() == true)
            {
                return fileDialog.FileName;
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Disabling confirm first stops a second click from submitting again while the request is
        /// awaited. The text is sent untrimmed, and the continuation returns to the UI thread so
        /// the outcome methods can change controls.
        /// </summary>
        private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            confirmButton.IsEnabled = false;
            // Clears an earlier failure message before the new attempt.
            statusLabelTextBlock.Text = string.Empty;

            var licenseKey = licenseKeyTextBox.Text;
            log.Info("Submitting license key to COSIMA");
            var success = await LauncherHttpClient.UpdateCosimaLicense(
                licenseKey,
                authentication.OidcUserAuthentication.Instance.AccessToken
            );
            if (success)
            {
                log.Info("Updated COSIMA license via dialog");
                OnLicenseUpdatedSuccessfully();
            }
            else
            {
                log.Warn($"Could not update COSIMA license.");
                OnLicenseUpdateFailed();
            }


        }

        /// <summary>
        /// Leaving only the close button visible keeps the license from being resubmitted from this
        /// dialog instance.
        /// </summary>
        private void OnLicenseUpdatedSuccessfully()
        {
            statusLabelTextBlock.Foreground = new SolidColorBrush(Colors.Black);
            statusLabelTextBlock.Text = Properties.Resources.UpdateLicenseSuccessfulStatus;

            cancelButton.Visibility = Visibility.Collapsed;
            confirmButton.Visibility = Visibility.Collapsed;
            closeButton.Visibility = Visibility.Visible;
        }

        private void OnLicenseUpdateFailed()
        {
            statusLabelTextBlock.Foreground = new SolidColorBrush(Colors.Red);
            statusLabelTextBlock.Text = Properties.Resources.UpdateLicenseFailedStatus;
            // Re-enabling lets the user retry with the same text; editing the text recomputes the
            // enabled state through TextChanged.
            confirmButton.IsEnabled = true;

        }
    }
}
