/*
 * Makes the view layer-backed and paints its backing layer white. Both creation paths do this: the
 * native-handle constructor and nib decoding through initWithCoder.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac
{
    //simple class to have login view have a white background
    [Foundation.Register (nameof(LoginView))]
    public class LoginView : NSView
    {
        public LoginView (IntPtr handle) : base (handle)
        {
            this.Initialize ();
        }

        [Export ("initWithCoder:")]
        public LoginView (NSCoder coder) : base (coder)
        {
            this.Initialize ();
        }

        private void Initialize ()
        {
            this.WantsLayer = true;
            // Layer exists only once WantsLayer is true, so these two lines must stay in this
            // order.
            this.Layer.BackgroundColor = NSColor.White.CGColor;
        }
    }
}
