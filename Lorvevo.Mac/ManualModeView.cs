using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac
{
    [Register("ManualModeView")]
    public class ManualModeView : NSView
    {
        #region Constructors

        // Called when created from unmanaged code
        public ManualModeView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public ManualModeView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
            // Turns layer backing on first so the white background can be set on Layer.
            WantsLayer = true;
            Layer.BackgroundColor = NSColor.White.CGColor;
        }

        #endregion
    }
}
