/*
 * A one-way converter that picks the overlay image for a Change.ActionType. Remote actions get the
 * downloading image and local actions get the uploading image. Any other value yields null.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Telmeria.Hubic.Sync.WPF.ViewModel.Status;
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.WPF.View.Status
{
    /// <summary>
    /// Return the overlay icon for a change action
    /// </summary>
    internal class StatusOverlayConverter : IValueConverter
    {
        /// <summary>
        /// Both images are loaded once per converter instance and shared by all conversions.
        /// </summary>
        BitmapImage LocalOverlay;
        BitmapImage RemoteOverlay;

        public StatusOverlayConverter()
        {
            LocalOverlay = new BitmapImage(new Uri("/hubiC;component/Resources/images/status_downloading.png", UriKind.Relative));
            RemoteOverlay = new BitmapImage(new Uri("/hubiC;component/Resources/images/status_uploading.png", UriKind.Relative));
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Change.ActionType? action = value as Change.ActionType?;
            if (action != null)
            {
              // AnyRemote.HasFlag(action) is true when every bit of action lies within AnyRemote.
              // It is tested first, so an action inside both masks gets the downloading overlay,
              // and an action with no bits set also matches here.
              if (Change.ActionType.AnyRemote.HasFlag(action))
                return LocalOverlay;
            if (Change.ActionType.AnyLocal.HasFlag(action))
                return RemoteOverlay;
            }
            // Null is returned for non-ActionType values and for actions that fit neither mask.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
