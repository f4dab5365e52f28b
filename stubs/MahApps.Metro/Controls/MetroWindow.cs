// Stand-in for MahApps.Metro's MetroWindow: the package is not served.
// A plain Window plus ShowTitleBar, the one MetroWindow member the repository sets.
using System.Windows;
using System.Windows.Shell;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A <see cref="Window"/> whose title bar can be switched off. With <see cref="ShowTitleBar"/>
    /// false the window keeps no caption at all: its content fills the whole window (and draws its
    /// own drag area and close button, as the repository's windows do) while the edges still resize
    /// it when <see cref="Window.ResizeMode"/> allows.
    /// </summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty ShowTitleBarProperty = DependencyProperty.Register(
            nameof(ShowTitleBar), typeof(bool), typeof(MetroWindow),
            new PropertyMetadata(true, OnShowTitleBarChanged));

        /// <summary>Whether the window shows its title bar; true by default.</summary>
        public bool ShowTitleBar
        {
            get => (bool)GetValue(ShowTitleBarProperty);
            set => SetValue(ShowTitleBarProperty, value);
        }

        private static void OnShowTitleBarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var window = (MetroWindow)d;
            if ((bool)e.NewValue)
            {
                // Back to the system's own frame and caption.
                WindowChrome.SetWindowChrome(window, null);
                return;
            }

            // No caption and no glass frame: the client area covers the window; only the resize
            // border stays.
            WindowChrome.SetWindowChrome(window, new WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                UseAeroCaptionButtons = false
            });
        }
    }
}
