// Stand-in for MahApps.Metro.SimpleChildWindow (not served by any registry here): a child window shown as a modal window.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MahApps.Metro.SimpleChildWindow
{
    public class ChildWindow : ContentControl
    {
        private Window? host;

        public string Title { get; set; } = "";
        public Brush? TitleBarBackground { get; set; }
        public bool IsModal { get; set; }
        public bool ShowCloseButton { get; set; }
        public double ChildWindowWidth { get; set; } = double.NaN;
        public double ChildWindowHeight { get; set; } = double.NaN;
        public bool CloseByEscape { get; set; }

        public void Close()
        {
            host?.Close();
        }

        internal Task ShowIn(Window owner)
        {
            var closed = new TaskCompletionSource();
            // Unlike MahApps, which overlays the child window inside its owner, this stub opens a
            // separate window; with IsModal, ShowDialog blocks, so the returned task is already
            // complete.
            host = new Window
            {
                Title = Title,
                Owner = owner,
                Content = this,
                Width = double.IsNaN(ChildWindowWidth) ? owner.ActualWidth : ChildWindowWidth,
                Height = double.IsNaN(ChildWindowHeight) ? owner.ActualHeight : ChildWindowHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = ShowCloseButton ? WindowStyle.ToolWindow : WindowStyle.None,
                Background = TitleBarBackground ?? SystemColors.WindowBrush
            };
            host.Closed += (_, _) => closed.TrySetResult();
            host.KeyDown += (_, e) =>
            {
                if (CloseByEscape && e.Key == Key.Escape)
                {
                    Close();
                }
            };
            if (IsModal)
            {
                host.ShowDialog();
            }
            else
            {
                host.Show();
            }
            return closed.Task;
        }
    }

    public static class ChildWindowManager
    {
        /// <summary>
        /// Shows the child window over the window; the task completes when the child window is closed.
        /// </summary>
        public static Task ShowChildWindowAsync(this Window window, ChildWindow childWindow)
        {
            return childWindow.ShowIn(window);
        }
    }
}
