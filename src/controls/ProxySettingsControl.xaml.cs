/*
 * Loads the saved proxy settings from the LauncherState singleton into the Host and Port
 * dependency properties and the credential inputs when the control is built, and makes the control
 * its own data context. Persist reads the input controls back and replaces the stored
 * ProxySettings with a new object. The port box accepts only digit text, whether typed or pasted.
 * Clear buttons empty whichever box they carry as CommandParameter.
 */
using Launcher.data.persistent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Launcher.controls
{
    /// <summary>
    /// Interaction for proxy settings
    /// </summary>
    public partial class ProxySettingsControl : UserControl
    {
        public static readonly DependencyProperty PortProperty = DependencyProperty.Register("Port", typeof(int?), typeof(ProxySettingsControl));
        public int? Port
        {
            get
            {
                return (int?)GetValue(PortProperty);
            }
            set
            {
                SetValue(PortProperty, value);
            }
        }

        public static readonly DependencyProperty HostProperty = DependencyProperty.Register("Host", typeof(object), typeof(ProxySettingsControl));
        public string Host
        {
            get
            {
                return (string)GetValue(HostProperty);
            }
            set
            {
                SetValue(HostProperty, value);
            }
        }

        public ProxySettingsControl()
        {
            InitializeComponent();
            // Missing settings fall back to an empty host, a null port, system credentials
            // switched on, and an empty user and password.
            Host = LauncherState.Instance.ProxySettings?.Host ?? "";
            Port = LauncherState.Instance.ProxySettings?.Port;
            ProxyUseSystemCredentialsCheckbox.IsChecked = LauncherState.Instance.ProxySettings?.UseSystemCredentials ?? true;
            ProxyUserInput.Text = LauncherState.Instance.ProxySettings?.User ?? "";
            ProxyPasswordInput.Password = LauncherState.Instance.ProxySettings?.Password ?? "";
            // Bindings without an explicit source now resolve against this control's own
            // properties, such as Host and Port.
            DataContext = this;
        }

        public void Persist()
        {
            // Host comes from the text box, not the Host property. Port text that fails to parse
            // becomes null: "" gives null and "8080" gives 8080. Digits that overflow int, such as
            // "99999999999", also give null. An indeterminate checkbox counts as true.
            LauncherState.Instance.ProxySettings = new ProxySettings(ProxyHostInput.Text, int.TryParse(ProxyPortInput.Text ?? "", out int port) ? port : null, ProxyUseSystemCredentialsCheckbox.IsChecked ?? true, ProxyUserInput.Text, ProxyPasswordInput.Password);
        }

        private void ProxyPortInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed input containing any non-digit is marked handled, so it is dropped. For
            // example, typing "a" is blocked and "5" passes. Paste goes through
            // ProxyPortInput_OnPaste instead.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void ProxyPortInput_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            // The paste is cancelled if the text is blank or has any non-digit. For example, "123"
            // passes and "12 3" is cancelled.
            if (e.DataObject.GetData(DataFormats.Text) is not string text || string.IsNullOrWhiteSpace(text) || !text.All(char.IsDigit))
            {
                e.CancelCommand();
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            // Only TextBox and PasswordBox parameters are handled. Any other CommandParameter,
            // including null, leaves everything unchanged.
            switch (button.CommandParameter)
            {
                case TextBox textBox:
                    textBox.Text = "";
                    break;

                case PasswordBox passwordBox:
                    passwordBox.Password = "";
                    break;
            }
        }
    }
}
