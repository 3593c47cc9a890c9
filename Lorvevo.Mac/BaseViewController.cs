/*
 * Base controller that gives each screen a busy flag and one replaceable cancellation source, so
 * starting a new request cancels the previous one and callers can ignore stale results after an
 * await.
 */
using AppKit;
using Foundation;
using System;
using System.Threading;

namespace Lorvevo.Mac
{
    public class BaseViewController : NSViewController
    {
        CancellationTokenSource cancellationTokenSource;
        public bool IsBusy { get; protected set; }

        /// <summary>
        /// With reUse false, or when no source exists yet, the previous source is cancelled and
        /// disposed before a fresh token is returned.
        /// </summary>
        public CancellationToken GetCancellationToken(bool reUse = false)
        {
            if (reUse && cancellationTokenSource != null)
            {
                return cancellationTokenSource.Token;
            }
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = new CancellationTokenSource();
            return cancellationTokenSource.Token;
        }

        /// <summary>
        /// Clears the source to null so the next call builds a new one.
        /// </summary>
        public void CancelCancellationToken()
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }

        public BaseViewController(IntPtr handle) : base(handle)
        {
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public BaseViewController(NSCoder coder) : base(coder)
        {
        }

        public BaseViewController(string nibNameOrNull, NSBundle bundle) : base(nibNameOrNull, bundle)
        {
        }
    }
}
