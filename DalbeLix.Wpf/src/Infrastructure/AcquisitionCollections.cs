using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;

namespace DalbeLix.Wpf.Infrastructure
{
    /// <summary>
    /// Sample list for the charts that takes a whole batch with one change notification.
    /// </summary>
    public sealed class SampleCollection<T> : ObservableCollection<T>
    {
        /// <summary>Appends the batch and drops the oldest items beyond maxCount.</summary>
        public void AppendBatch(IList<T> batch, int maxCount)
        {
            if (batch == null || batch.Count == 0) return;
            CheckReentrancy();
            foreach (var item in batch) Items.Add(item);
            int excess = Items.Count - maxCount;
            if (excess > 0) ((List<T>)Items).RemoveRange(0, excess);
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    /// <summary>
    /// Gathers items from worker threads and hands them, in order, in batches to the handler on
    /// the UI context, at most every 50 ms.
    /// </summary>
    public sealed class AcquisitionUiBuffer<T>
    {
        private readonly SynchronizationContext _context;
        private readonly Action<IList<T>> _handler;
        private readonly object _sync = new object();
        private readonly Timer _timer;
        private List<T> _pending = new List<T>();
        private bool _scheduled;

        public AcquisitionUiBuffer(SynchronizationContext context, Action<IList<T>> handler)
        {
            _context = context;
            _handler = handler;
            _timer = new Timer(_ => Flush(false));
        }

        public void Add(T item)
        {
            lock (_sync)
            {
                _pending.Add(item);
                if (!_scheduled) { _scheduled = true; _timer.Change(50, Timeout.Infinite); }
            }
        }

        /// <summary>
        /// Posts what is pending now. Taking and posting happen under one lock, so batches reach
        /// the UI in order, and with immediate set they come before anything the caller posts next.
        /// </summary>
        public void Flush(bool immediate)
        {
            lock (_sync)
            {
                if (immediate) _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _scheduled = false;
                if (_pending.Count == 0) return;
                var batch = _pending;
                _pending = new List<T>();
                _context.Post(_ => _handler(batch), null);
            }
        }
    }

    public static class ChartEnvelope
    {
        /// <summary>
        /// Indexes in [first, endExclusive) worth drawing on pixelWidth columns, ascending: for
        /// each column its first, lowest, highest and last point, skipping NaN values. With no
        /// more than four points per column every index is returned.
        /// </summary>
        public static IEnumerable<int> Select(int first, int endExclusive, int pixelWidth, Func<int, double> value)
        {
            int count = endExclusive - first;
            if (count <= 0) yield break;
            if (pixelWidth <= 0 || count <= pixelWidth * 4)
            {
                for (int i = first; i < endExclusive; i++) yield return i;
                yield break;
            }
            int index = first;
            for (int column = 0; column < pixelWidth && index < endExclusive; column++)
            {
                int end = first + (int)((long)count * (column + 1) / pixelWidth);
                int firstValid = -1, last = -1, low = -1, high = -1;
                double lowValue = double.MaxValue, highValue = double.MinValue;
                for (; index < end; index++)
                {
                    double v = value(index);
                    if (double.IsNaN(v)) continue;
                    if (firstValid < 0) firstValid = index;
                    last = index;
                    if (v < lowValue) { lowValue = v; low = index; }
                    if (v > highValue) { highValue = v; high = index; }
                }
                if (firstValid < 0) continue;
                var picked = new SortedSet<int> { firstValid, low, high, last };
                foreach (int i in picked) yield return i;
            }
        }
    }
}
