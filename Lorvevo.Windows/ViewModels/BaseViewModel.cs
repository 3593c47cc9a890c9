/*
 * Holds state shared by the view models: a bindable busy flag raised through SetProperty, the
 * navigation service handed in by the host, and one cancellation token source. Asking for a fresh
 * token cancels and disposes the previous source first, and disposing the view model cancels
 * whatever token is still held.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Navigation;

namespace Lorvevo.Windows.ViewModels
{
    public class BaseViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Null until the first GetCancellationToken call and again after CancelCancellationToken;
        /// at most one source is held at a time.
        /// </summary>
        CancellationTokenSource cancellationTokenSource = null;

        bool _isBusy = false;
        public bool IsBusy
        {
            get { return _isBusy; }
            set { SetProperty(ref _isBusy, value); }
        }

        NavigationService _navigation;
        public NavigationService Navigation => _navigation;

        public virtual void SetNavigation(NavigationService nav)
        {
            _navigation = nav;
        }

        /// <summary>
        /// With reUse true and a source present, callers share one token; otherwise anyone still
        /// awaiting the old token sees it cancelled.
        /// </summary>
        public CancellationToken GetCancellationToken(bool reUse = false)
        {
            if (reUse && cancellationTokenSource != null)
            {
                return cancellationTokenSource.Token;
            }
            else
            {
                cancellationTokenSource?.Cancel();
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = new CancellationTokenSource();
                return cancellationTokenSource.Token;
            }
        }

        public void CancelCancellationToken()
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }

        public virtual void SetExtraData(Dictionary<string,string> extraData)
        {
        }

        public void Dispose()
        {
            CancelCancellationToken();
        }
    }
}
