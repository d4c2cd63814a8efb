/*
 * Runs a slideshow of prefetched images in two stacked image elements. Run waits for the fetch
 * task, keeps its results and sets up the Previous/Next commands. A System.Timers.Timer then
 * advances the show, using each slide's own display time. NextSlide and PrevSlide put the incoming
 * bitmap into `image` and play a shared slide storyboard. When it completes, they copy that bitmap
 * into CurrentImage. Left clicks on either element open the http/https links of the current
 * slide's clickable areas that contain the click point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Telmeria.Hubic.Sync.Miscellaneous;
using Telmeria.Hubic.Sync.WPF.ViewModel;
using Timer = System.Timers.Timer;

namespace Telmeria.Hubic.Sync.WPF.UserControls
{
  /// <summary>
  /// Logique d'interaction pour SlideShow.xaml
  /// </summary>
  public partial class SlideShow
  {
    /// <summary>
    /// Set once by Run; every later method indexes into it by _currentImageIndex.
    /// </summary>
    private List<PrefetchedImage> _slideshowImages;
    private int _currentImageIndex;
    /// <summary>
    /// Set while a storyboard plays, so any Next or Previous that arrives during a transition is
    /// dropped rather than queued.
    /// </summary>
    private bool _doingAnimation = false;

    public Timer Timer { get; private set; }

    public static readonly DependencyPropertyKey PreviousPropertyKey =
      DependencyProperty.RegisterReadOnly("Previous", typeof(ICommand),
                                           typeof(SlideShow), new UIPropertyMetadata());

    public ICommand Previous
    {
      get { return (ICommand)GetValue(PreviousProperty); }
      set { SetValue(PreviousPropertyKey, value); }
    }

    public static readonly DependencyPropertyKey NextPropertyKey =
      DependencyProperty.RegisterReadOnly("Next", typeof(ICommand),
                                           typeof(SlideShow), new UIPropertyMetadata());

    public ICommand Next
    {
      get { return (ICommand)GetValue(NextProperty); }
      set { SetValue(NextPropertyKey, value); }
    }

    /// <summary>
    /// Static initializers run in textual order, so these fields must stay after the keys they read
    /// from.
    /// </summary>
    public static readonly DependencyProperty PreviousProperty = PreviousPropertyKey.DependencyProperty;
    public static readonly DependencyProperty NextProperty = NextPropertyKey.DependencyProperty;

    public SlideShow()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Blocks the caller until the fetch task ends. If the task faulted, its inner exceptions are
    /// marked handled and it is rethrown as an ApplicationException wrapping them.
    /// </summary>
    public void Run(Task<IEnumerable<PrefetchedImage>> slideshowTask)
    {
      // WaitAny, unlike Wait, does not throw for a faulted or canceled task.
      Task.WaitAny(slideshowTask);
      if (slideshowTask.Status != TaskStatus.RanToCompletion)
      {
          if (slideshowTask.Exception != null) {
              slideshowTask.Exception.Handle(e => true);
          }
          throw new ApplicationException("Slideshow fetching faulted/canceled", slideshowTask.Exception);
      }

      _slideshowImages = slideshowTask.Result.ToList();

      // The lambdas read _currentImageIndex when they are called, not now, so they follow every
      // later change of index.
      Previous = new RelayCommand<object>(PrevSlide, () => _currentImageIndex > 0);
      Next     = new RelayCommand<object>(NextSlide, () => _currentImageIndex + 1 < _slideshowImages.Count);


      // With no images, the commands exist but no click handlers are attached and Timer stays
      // null.
      if (_slideshowImages.Count == 0) return;
      
      CurrentImage.MouseDown += CurrentImageOnMouseDown;
      image.MouseDown        += CurrentImageOnMouseDown;

      CurrentImage.Source = _slideshowImages[_currentImageIndex].Bitmap; image.Source = CurrentImage.Source;

      // Time is cut to whole seconds, so 2.7 becomes 2 s, an interval of 2000 ms. The timer
      // starts here.
      Timer = new Timer
      {
        Interval = new TimeSpan(0, 0, (int)_slideshowImages[_currentImageIndex].Time).TotalMilliseconds
      };
      Timer.Elapsed += TimerOnElapsed;
      Timer.Start();
    }

    private void CurrentImageOnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Coordinates are relative to the clicked Image element. Bounds are inclusive, and every
        // matching area opens, so overlapping areas open several links.
        if (e.LeftButton != MouseButtonState.Pressed || _slideshowImages[_currentImageIndex].ClickableAreas == null) return;

        Point   point = e.GetPosition(sender as Image);
        foreach(ClickableArea area in _slideshowImages[_currentImageIndex].ClickableAreas.Where(area => point.X >= area.TopLeftX && point.X <= area.BottomRightX && point.Y >= area.TopLeftY && point.Y <= area.BottomRightY))
        {
          Uri uri;
          if (!Uri.TryCreate(area.Url, UriKind.Absolute, out uri) ||
              (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
          {
            continue;
          }
          System.Diagnostics.Process.Start(uri.AbsoluteUri);
        }
    }

    /// <summary>
    /// Elapsed fires on a thread-pool thread, so the command is marshalled to the UI thread.
    /// Nothing happens on the last slide.
    /// </summary>
    private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
    {
      if (_currentImageIndex + 1 < _slideshowImages.Count)
      {
        Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
        {
          Next.Execute(null);
          // The index changed without user input, so WPF is asked to re-query the commands'
          // CanExecute for any bound controls.
          CommandManager.InvalidateRequerySuggested();
        }));
      }
    }

    private void NextSlide(object o)
    {
      if (_doingAnimation) return;

      _doingAnimation = true;

      // The upcoming bitmap goes into `image`, which the storyboard slides in. CurrentImage keeps
      // the old one until completion.
      image.Source = _slideshowImages[_currentImageIndex + 1].Bitmap;

      Storyboard sb = FindResource("SlideLeft") as Storyboard;
      if (sb == null) return;
      // The index moves before the animation, so the completion handler reads the new slide.
      // Example: at 0, `image` shows slide 1, the index becomes 1, and on completion CurrentImage
      // and the timer interval take slide 1's values.
      ++_currentImageIndex;
      CurrentImage.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
      {
        Storyboard.SetTargetName(sb, "CurrentImage");
        Storyboard.SetTargetName(sb, "image");
        // The storyboard resource is shared, so the handler removes itself once it has run.
        EventHandler completed = null;
        completed = (sender, args) =>
                        {
                          sb.Completed -= completed;
                          CurrentImage.Source = _slideshowImages[_currentImageIndex].Bitmap;
                          _doingAnimation = false;

                          Timer.Interval = new TimeSpan(0, 0, (int)_slideshowImages[_currentImageIndex].Time).TotalMilliseconds;
                          Timer.Start();
                        };
        sb.Completed += completed;
        sb.Begin();
      }));
    }

    private void PrevSlide(object o)
    {
      if (_doingAnimation) return;

      _doingAnimation = true;

      image.Source = _slideshowImages[_currentImageIndex - 1].Bitmap;

      Storyboard sb = FindResource("SlideRight") as Storyboard;
      if (sb == null) return;
      --_currentImageIndex;
      CurrentImage.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
      {
        Storyboard.SetTargetName(sb, "CurrentImage");
        Storyboard.SetTargetName(sb, "image");
        EventHandler completed = null;
        completed = (sender, args) =>
                        {
                          sb.Completed -= completed;
                          CurrentImage.Source = _slideshowImages[_currentImageIndex].Bitmap;
                          _doingAnimation = false;
                        };
        sb.Completed += completed;
        sb.Begin();

        // Unlike NextSlide, the timer is reset as soon as the storyboard begins, not when it
        // completes.
        Timer.Interval = new TimeSpan(0, 0, (int)_slideshowImages[_currentImageIndex].Time).TotalMilliseconds;
        Timer.Start();
      }));
    }
  }
}
