using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac
{
    [Register("MainTabView")]
    public class MainTabView : NSView
    {
        #region Constructors

        // Called when created from unmanaged code
        public MainTabView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public MainTabView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
            // A layer-backed view is required before Layer can take a background colour.
            WantsLayer = true;
            Layer.BackgroundColor = NSColor.White.CGColor;
        }

        #endregion
    }
}
