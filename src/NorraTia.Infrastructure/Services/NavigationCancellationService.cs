/*
 * Hands out a cancellation token that each Reset replaces, which cancels any work still holding
 * the previous token. All access to the current source goes through one lock, so a reader never
 * sees it during the swap.
 */
using System;
using System.Threading;

namespace NorraTia.Infrastructure.Services
{
    public class NavigationCancellationService : IDisposable
    {
        private CancellationTokenSource _cts = new();
        private readonly object _lock = new();

        public CancellationToken Token
        {
            get
            {
                lock (_lock)
                {
                    return _cts.Token;
                }
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = new();
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _cts.Cancel();
                _cts.Dispose();
            }
        }
    }
}
