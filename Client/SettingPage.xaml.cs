/*
 * Settings view that shares the caller's ViewModel, and its button hands completion to that model.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Intel.Cysafen.Dppa.Client
{
    public partial class SettingPage : UserControl
    {
        public ViewModel ViewModel { get; private set; }
        public SettingPage(ViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Runs SettingPageDone on a thread-pool task so the UI thread is not held.
            Task.Run(() => ViewModel.SettingPageDone());
        }
    }
}
