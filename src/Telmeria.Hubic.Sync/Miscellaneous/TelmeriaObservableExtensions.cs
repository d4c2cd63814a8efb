using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using Telmeria.Utility;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    public static class TelmeriaObservableExtensions
    {
        private static void LogError(Exception e)
        {
            Log.Main.Error("Got an error on a task: {0}", e);
        }

        private static void HideError(Exception e)
        {
        }

        /// <summary>
        /// These overloads discard errors. Where an onCompleted action is given, an error runs it
        /// as if the source had completed.
        /// </summary>
        public static IDisposable SubscribeHideErrors<T>(this IObservable<T> source, Action<T> onNext)
        {
            return source.Subscribe(onNext, HideError);
        }

        /// <summary>
        /// The token overloads return nothing. Cancelling the token ends the subscription.
        /// </summary>
        public static void SubscribeHideErrors<T>(this IObservable<T> source, Action<T> onNext, CancellationToken token)
        {
            source.Subscribe(onNext, HideError, token);
        }

        public static IDisposable SubscribeHideErrors<T>(this IObservable<T> source, Action<T> onNext, Action onCompleted)
        {
            return source.Subscribe(onNext, e => onCompleted(), onCompleted);
        }

        public static void SubscribeHideErrors<T>(this IObservable<T> source, Action<T> onNext, Action onCompleted, CancellationToken token)
        {
            source.Subscribe(onNext, e => onCompleted(), onCompleted, token);
        }

        /// <summary>
        /// Same shapes as above, but errors are logged instead of discarded.
        /// </summary>
        public static IDisposable SubscribeLogErrors<T>(this IObservable<T> source, Action<T> onNext)
        {
            return source.Subscribe(onNext, LogError);
        }

        public static void SubscribeLogErrors<T>(this IObservable<T> source, Action<T> onNext, CancellationToken token)
        {
            source.Subscribe(onNext, LogError, token);
        }

        public static IDisposable SubscribeLogErrors<T>(this IObservable<T> source, Action<T> onNext, Action onCompleted)
        {
            return source.Subscribe(onNext, LogError, onCompleted);
        }

        public static void SubscribeLogErrors<T>(this IObservable<T> source, Action<T> onNext, Action onCompleted, CancellationToken token)
        {
            source.Subscribe(onNext, LogError, onCompleted, token);
        }

        /// <summary>
        /// Passes an item only if at least duration has elapsed since the last passed item; the
        /// first item always passes. With 1 s: items at 0, 0.4 and 1.2 s yield 0 and 1.2. The
        /// timestamp is shared by every subscription to the returned sequence.
        /// </summary>
        public static IObservable<T> ReverseThrottle<T>(this IObservable<T> source, TimeSpan duration)
        {
            var lastMessage = DateTimeOffset.MinValue;
            return source.Synchronize().Where(_ => Scheduler.Default.Now - lastMessage >= duration).Do(_ => lastMessage = Scheduler.Default.Now);
        }
    }
}
