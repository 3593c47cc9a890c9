/*
 * Makes the view layer-backed and fills its layer with white. Both the native-handle constructor
 * and nib decoding through initWithCoder run this setup, so it applies however the view is
 * created.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Mac.CustomViews;
using Lorvevo.Models;

namespace Lorvevo.Mac
{
    [Foundation.Register (nameof(TransfersView))]
    public class TransfersView : NSView
    {
        public TransfersView (IntPtr handle) : base (handle)
        {
            this.Initialize ();
        }

        [Export ("initWithCoder:")]
        public TransfersView (NSCoder coder) : base (coder)
        {
            this.Initialize ();
        }

        private void Initialize ()
        {
            this.WantsLayer = true;
            this.Layer.BackgroundColor = NSColor.White.CGColor;
        }
    }
}
