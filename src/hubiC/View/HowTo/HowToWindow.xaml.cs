/*
 * SpawnWindow re-posts itself to the application dispatcher when called off the UI thread, so
 * _instance is read and written only there; it shows a new window when none is open, and the
 * Closed handler clears _instance so the next call builds another.
 */
using System;
using System.Windows;
using Telmeria.Hubic.Sync.WPF.ViewModel.HowTo;

namespace Telmeria.Hubic.Sync.WPF.View.HowTo
{
    /// <summary>
    /// The connection wizard. One window at most is open; SpawnWindow brings it up from any thread.
    /// </summary>
    public partial class HowToWindow
    {
        private static HowToWindow _instance;

        private HowToWindow()
        {
            InitializeComponent();
            DataContext = new HowToWindowViewModel(this);
        }

        public static void SpawnWindow(string errorMessage = null)
        {
            var dispatcher = Application.Current.Dispatcher;
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => SpawnWindow(errorMessage)));
                return;
            }
            if (_instance == null)
            {
                _instance = new HowToWindow();
                _instance.Closed += (s, e) => _instance = null;
                _instance.Show();
            }
            // A message replaces the label even on a window already open; without one the label
            // keeps its current text.
            if (errorMessage != null)
                ((HowToWindowViewModel)_instance.DataContext).ErrorLabel = errorMessage;
            _instance.Activate();
        }
    }
}
