using System.Windows.Input;
using Google.Play.Games.WpfUtils.Views;

#nullable enable

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// A debugging window to view up-to-date information about the Phenotype snapshot that the service is using.
    /// This window is also able to trigger extra Phenotype syncs to save having to wait for the usual schedule to
    /// complete.
    /// </summary>
    public partial class ExperimentFlagsDebugView
    {
        public ExperimentFlagsDebugView(ExperimentFlagsDebugViewModel viewModel)
        {
            // The data context is set before InitializeComponent so the bindings resolve against
            // the view model when the XAML loads.
            DataContext = viewModel;
            InitializeComponent();
        }

        public void OnClose(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting DialogResult closes the window; this only works when the window was opened
            // with ShowDialog.
            DialogResult = true;
        }

        public void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged from any point that does not handle the mouse itself.
            this.SafeDragMove(e.ChangedButton);
        }
    }
}
