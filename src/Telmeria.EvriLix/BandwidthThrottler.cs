using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;

namespace Telmeria.EvriLix
{
    public class BandwidthThrottler : IDisposable
    {
        /// <summary>
        /// Number of one-second samples averaged into CurrentSpeed, and the length of the ring
        /// buffer built in the constructor.
        /// </summary>
        private const int CUR_SPEED_SMOOTH = 5;//5 Second Speed smoothing
        private long _maxSpeedLimit;
        /// <summary>
        /// Bytes that can still be granted in the current one-second window. It is refilled to the
        /// limit on every tick and when the first stream is added.
        /// </summary>
        private long _bandwidthAvailable;
        /// <summary>
        /// Starts signaled. Ask resets it after each grant and the tick sets it again, so a caller
        /// that finds the budget at zero blocks until the next refill.
        /// </summary>
        private readonly ManualResetEvent _wait;
        private List<ThrottledStream> _streams;
        //statistics
        private long _consumed;
        /// <summary>
        /// Keeps the once-a-second timer running until Dispose.
        /// </summary>
        private readonly IDisposable _subscription;
        /// <summary>
        /// Current speed is always calculated on 5 secondes.
        /// </summary>
        public long CurrentSpeed { get; private set; }
        public long MaxSpeedLimit
        {
            get { return _maxSpeedLimit; }
            set {
                if (value < 0)
                {
                    throw new System.ArgumentOutOfRangeException("MaxSpeedLimit", "Impossible to set a negative limit");
                }
                // Zero means unlimited, and Ask then grants any demand in full.
                _maxSpeedLimit = value; 
            }
        }
        public BandwidthThrottler()
            :this(0)
        {
        }
        public BandwidthThrottler(long maxSpeedLimit)
        { 
            _maxSpeedLimit = maxSpeedLimit;
            _streams = new List<ThrottledStream>();
            _wait = new ManualResetEvent(true);
            CurrentSpeed = 0;

            // Ring buffer of the last five per-second totals. Slots not yet filled count as zero,
            // so with samples 100, 200, 0, 0, 0 CurrentSpeed is 60.
            long[] moving_avg = new long[CUR_SPEED_SMOOTH];
            int moving_avg_pos = 0;
            _subscription = Observable
                .Interval(TimeSpan.FromSeconds(1))
                .Select(ResetBandwidth)
                .Subscribe(
                (consumed) => {
                    moving_avg[moving_avg_pos] = consumed;
                    moving_avg_pos = (moving_avg_pos + 1) % CUR_SPEED_SMOOTH;
                    CurrentSpeed = (long)moving_avg.Average();
                });
        }
        public void AddStream(ThrottledStream s)
        {
            lock (_streams)
            {
                if (_streams.Count == 0)
                {
                    // The first stream gets a full window at once instead of waiting for the next
                    // tick.
                    _bandwidthAvailable = _maxSpeedLimit;
                }
                _streams.Add(s);
            }
        }
        public void RemoveStream(ThrottledStream s)
        {
            lock (_streams)
            {
                _streams.Remove(s);
            }
        }
        /// <summary>
        /// Grants up to one stream's equal share of the limit, bounded by what is left in the
        /// window. With limit 1000, two streams and 300 left, a demand of 200 gets 200 and a demand
        /// of 600 gets 300. With 800 left, a demand of 600 gets 500.
        /// </summary>
        public  long Ask(long demand = Int64.MaxValue)
        {
            long ret = 0;
            lock (_streams)
            {
                if (_maxSpeedLimit == 0)//Unlimited bandwidth: return all the demand
                {
                    // Unlimited grants still count toward _consumed, so CurrentSpeed reports real
                    // traffic.
                    Interlocked.Add(ref _consumed, demand);
                    return demand;
                }
                if (_bandwidthAvailable == 0)
                {
                    _wait.WaitOne(); //Block until Speed is available
                }
                _wait.Reset();
                // The demand must be strictly below both the share and the remaining budget. A
                // demand equal to the budget falls through to the branches below.
                if (demand < _maxSpeedLimit / _streams.Count && _bandwidthAvailable > demand)
                {
                    ret = demand;
                }
                else if (_bandwidthAvailable < _maxSpeedLimit / _streams.Count)
                {
                    ret = _bandwidthAvailable; 
                }
                else
                {
                    ret = _maxSpeedLimit / _streams.Count;
                }
                // These use Interlocked because ResetBandwidth writes both fields outside the
                // lock.
                Interlocked.Add(ref _bandwidthAvailable, -ret);
                Interlocked.Add(ref _consumed, ret);
            }
            return ret;
        }
        /// <summary>
        /// Runs once a second. It returns the last second's usage, refills the budget and wakes
        /// blocked askers. It cannot take the lock, which an asker holds while it waits for this
        /// tick, so both counters change atomically on both sides.
        /// </summary>
        private long ResetBandwidth(long tick)
        { 
            var ret = Interlocked.Exchange(ref _consumed, 0);
            Interlocked.Exchange(ref _bandwidthAvailable, _maxSpeedLimit);
            _wait.Set();
            return ret;
        }
 
        public void Dispose()
        {
            // Stops the timer before disposing the event that the timer sets.
            _subscription.Dispose();
            _wait.Dispose();
        }
    }
}
