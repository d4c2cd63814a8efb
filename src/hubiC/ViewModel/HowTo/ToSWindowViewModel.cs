/*
 * Backs a terms-of-service window. The constructor binds itself as the window's data context,
 * wires a close command, shows a loading message and title, then runs the supplied loader on a
 * background task. The continuation runs on the synchronization context captured in the
 * constructor, so it must be built on the UI thread. It replaces the message with the loaded text,
 * or hands the failure to the task handler and shows an error naming the terms URL.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.WPF.ViewModel.HowTo
{
    class ToSWindowViewModel : AViewModel
    {
        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                NotifyPropertyChanged("Message");
            }
        }
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                NotifyPropertyChanged("Title");
            }
        }
        public ICommand Close { get; set; }

        private ToSWindow Window;
        private string _message;
        private string _title;

        public ToSWindowViewModel(ToSWindow w, Func<string> loadMessage)
        {
            Window = w;

            // Pour les BINDINGS
            Window.DataContext = this;

            // callbacks commandes
            Close = new RelayCommand<object>((o) => { Window.Close(); });

            // Remise à zéro
            Message = Translations.LOADING;
            Title = Translations.EULA_WINDOW_TITLE;

            Task<string>.Factory.StartNew(loadMessage).ContinueWith(
                (t) =>
                {
                    if (t.IsFaulted)
                    {
                        TaskUtils.HandleException(t);
                        Message = string.Format(Translations.TOS_ERROR, Translations.TERMS_AND_CONDITIONS_URL);
                    }
                    else
                    {
                        // Result is read only on the non-faulted branch, because reading it from a
                        // faulted task would rethrow the loader's exception.
                        Message = t.Result;
                    }
                },
                TaskScheduler.FromCurrentSynchronizationContext()
            );
        }
    }
}
