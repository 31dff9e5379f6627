/*
 * Result view that takes the caller's ViewModel and exposes it, set before InitializeComponent
 * builds the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Intel.Cysafen.Dppa.Client
{
    public partial class ResultPage : UserControl
    {
        public ViewModel ViewModel { get; private set; }
        public ResultPage(ViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
        }
    }
}
