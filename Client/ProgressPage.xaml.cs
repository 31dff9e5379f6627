/*
 * Progress view that stores the caller's ViewModel before InitializeComponent, so the XAML can
 * bind to it.
 */
using System.Windows.Controls;

namespace Intel.Cysafen.Dppa.Client
{
    public partial class ProgressPage : UserControl
    {
        public ViewModel ViewModel { get; private set; }
        public ProgressPage(ViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
        }
    }
}
