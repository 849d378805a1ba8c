using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace MivaRa.Helpers
{
    /// <summary>
    /// A delay that can be restarted or aborted while it runs. Awaiting it gives true when the time
    /// ran out and false when it was aborted; once ended, Reset changes nothing.
    /// </summary>
    public class ResettableDelay
    {
        readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();
        TimeSpan _delay;
        CancellationTokenSource _cts;

        public ResettableDelay(TimeSpan delay)
        {
            Reset(delay);
        }

        /// <summary>
        /// Starts the time again from now.
        /// </summary>
        public void Reset() => Reset(_delay);

        /// <summary>
        /// Starts the given time from now; later plain resets use it too.
        /// </summary>
        public void Reset(TimeSpan delay)
        {
            _delay = delay;
            _cts?.Cancel();
            if (_tcs.Task.IsCompleted)
                return;

            // A delay that ends just as it is reset sees its own source cancelled and is ignored.
            var cts = _cts = new CancellationTokenSource();
            Task.Delay(delay, cts.Token).ContinueWith(_ =>
            {
                if (!cts.IsCancellationRequested)
                    _tcs.TrySetResult(true);
            }, TaskScheduler.Default);
        }

        public void Abort()
        {
            _cts?.Cancel();
            _tcs.TrySetResult(false);
        }

        public TaskAwaiter<bool> GetAwaiter() => _tcs.Task.GetAwaiter();
    }
}
