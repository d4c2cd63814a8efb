using System.Windows;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.WPF.ViewModel;

namespace Telmeria.Hubic.Sync.WPF
{
  /// <summary>
  /// Logique d'interaction pour ToSWindow.xaml
  /// </summary>
  public partial class ToSWindow
  {
    /// <summary>
    /// This window only loads its XAML and has no extra setup.
    /// </summary>
    public ToSWindow()
    {
      InitializeComponent();
    }
  }
}
