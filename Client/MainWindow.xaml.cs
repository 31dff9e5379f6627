/*
 * Hosts the main window. It builds one ViewModel bound to itself and forwards dialog button clicks
 * to that model on thread-pool tasks. It also toggles the model's demo flag from a keyboard chord.
 * Lifecycle events bring the window to the front once it has loaded and dispose the model when the
 * window closes.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System;
using System.Windows.Controls;
using System.Reflection;
using Microsoft.Win32;

namespace Intel.Cysafen.Dppa.Client
{
    public partial class MainWindow : Window
    {
        public ViewModel ViewModel { get; private set; }

        public MainWindow()
        {
            // The model is created before InitializeComponent so the ViewModel property is already
            // set while the XAML is built.
            ViewModel = new ViewModel(this);
            InitializeComponent();
            // Appends a space and the entry assembly's four-part version to the title set in XAML.
            this.Title += string.Format(" {0}", Assembly.GetEntryAssembly().GetName().Version);
        }

        #region Event Handler

        private void SimpleMessageBoxOk_Click(object sender, RoutedEventArgs e)
        {
            // Task.Run lets the click handler return at once, so the model's work runs off the UI
            // thread.
            Task.Run(() => ViewModel.MessageBoxDone());
        }

        private void GetPathMessageBoxOk_Click(object sender, RoutedEventArgs e)
        {
            Task.Run(() => ViewModel.MessageBoxDone());
        }

        private void FanSpeedMessageBoxOk_Click(object sender, RoutedEventArgs e)
        {
            Task.Run(() => ViewModel.MessageBoxDone());
        }

        private void PathMessageBoxSearchButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = false;
            // ShowDialog returns a nullable bool, so comparing with true treats both cancel
            // (false) and null as no selection.
            if (true == dialog.ShowDialog())
            {
                ViewModel.MessageBoxPathText = dialog.FileName;
            }
        }

        #endregion

        #region Keyboard function

        /// <summary>
        /// Each flag mirrors whether its key is currently held and is updated on every key event
        /// routed here.
        /// </summary>
        private bool KeyD = false;
        private bool KeyLCtrl = false;
        private bool KeyRCtrl = false;

        private void login_KeyboardEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.D)
            {
                if (e.IsDown) { KeyD = true; }
                if (e.IsUp) { KeyD = false; }
            }
            if (e.Key == Key.LeftCtrl)
            {
                if (e.IsDown) { KeyLCtrl = true; }
                if (e.IsUp) { KeyLCtrl = false; }
            }
            if (e.Key == Key.RightCtrl)
            {
                if (e.IsDown) { KeyRCtrl = true; }
                if (e.IsUp) { KeyRCtrl = false; }
            }

            // Demo mode is on only while D and either Ctrl key are held, and the property is
            // written only when its value would change.
            bool enableDemo = KeyD && (KeyLCtrl || KeyRCtrl);
            if (ViewModel.ShowDemo && !enableDemo)
            {
                ViewModel.ShowDemo = false;
            }
            else if (!ViewModel.ShowDemo && enableDemo)
            {
                ViewModel.ShowDemo = true;
            }
        }

        #endregion

        private void YesNoMessageBoxOKButton_Click(object sender, RoutedEventArgs e)
        {
            Task.Run(() => ViewModel.YesNoMessageBoxYes());
        }

        private void YesNoMessageBoxCancelButton_Click(object sender, RoutedEventArgs e)
        {
            Task.Run(() => ViewModel.YesNoMessageBoxNo());
        }

        private void mainW_Loaded(object sender, RoutedEventArgs e)
        {
            // Activate brings the window to the foreground once it has loaded.
            Application.Current.Dispatcher.Invoke(() => { Activate(); });
        }

        private void mainW_Closed(object sender, EventArgs e)
        {
            ViewModel.Dispose();
        }
    }
}
