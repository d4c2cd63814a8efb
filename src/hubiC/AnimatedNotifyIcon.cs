/*
 * Shows a Windows Forms tray icon that normally displays a master icon, can cycle through frame
 * icons on a timer, and can briefly show another icon. Timers run on the current dispatcher, so
 * every icon change happens on the UI thread, and the object must be created and driven from a
 * thread that has one. While an override is active, animation frames are skipped, and a scheduled
 * callback later puts the master icon back. Dispose stops the animation, hides and releases the
 * tray icon and disposes the frame icons.
 */
using System;
using System.Drawing;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Forms;
using Observable = System.Reactive.Linq.Observable;

namespace Telmeria.Hubic.Sync.WPF
{
	public sealed class AnimatedNotifyIcon : IDisposable
	{
		#region Constructor/Destructor
		private readonly Icon[] _icons;
		private IDisposable _animation;
		private readonly TimeSpan _framerate;
		private Icon _masterIcon;
		private bool _isOverridden;

		public AnimatedNotifyIcon(
			Icon masterIcon,
			Icon[] icons,
			string text,
			string balloonTipTitle,
			string balloonTipText,
			double framerate)
		{
			_masterIcon = masterIcon;
			Icon = new NotifyIcon();

			_icons = icons;
			Icon.Text = text;

			Icon.BalloonTipTitle = balloonTipTitle;
			Icon.BalloonTipText = balloonTipText;

			// The value is milliseconds per frame: 250 gives four frames a second.
			_framerate = TimeSpan.FromMilliseconds(framerate);

			Icon.Icon = _masterIcon;
			Icon.Visible = true;
		}

		public void Dispose()
		{
			StopAnimation();
			Icon.Visible = false;
			Icon.Dispose();
			Icon = null;

			foreach (var icon in _icons)
			{
				icon.Dispose();
			}
		}
		#endregion

		public Icon MasterIcon
		{
			get { return _masterIcon; }
			set
			{
				if (Equals(value,_masterIcon)) return;
				_masterIcon = value;
				// While overridden the new master icon is only stored, and the override's restore
				// callback shows it.
				if (!_isOverridden) Icon.Icon = value;
			}
		}

		public void OverrideIcon(Icon icon, TimeSpan duration)
		{
			_isOverridden = true;
			Icon.Icon = icon;
			DispatcherScheduler.Current.Schedule(duration, () =>
			{
				// The tray icon may have been disposed meanwhile.
				if (Icon == null) return;
				Icon.Icon = MasterIcon;
				_isOverridden = false;
			});
		}

		public void StopAnimation()
		{
			if (_animation == null) return;
			_animation.Dispose();
			_animation = null;
			// Without this the last animation frame would stay on screen.
			Icon.Icon = MasterIcon;
		}

		public void StartAnimation()
		{
			if (_animation != null) return;
			_animation = Observable
				.Interval(_framerate, DispatcherScheduler.Current)
				.Subscribe(NextFrame);
		}

		private void NextFrame(long index)
		{
			// Skipped ticks are not replayed, so after an override the animation resumes wherever
			// the tick count has reached.
			if (_isOverridden) return;

			// Interval ticks count up from 0, so the modulo loops the frames: with 3 icons, tick 4
			// shows frame 1.
			Icon.Icon = _icons[index % _icons.Length];
		}

		public NotifyIcon Icon { get; private set; }
	}
}
