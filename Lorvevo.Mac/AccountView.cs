using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac
{
    [Register("AccountView")]
    public class AccountView : NSView
    {
        #region Constructors

        // Called when created from unmanaged code
        public AccountView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public AccountView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
            // A white background set on the layer, so it needs WantsLayer turned on first.
            WantsLayer = true;
            Layer.BackgroundColor = NSColor.White.CGColor;
        }

        #endregion
    }
}
