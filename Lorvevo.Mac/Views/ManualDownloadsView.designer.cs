using Foundation;
using System.CodeDom.Compiler;
using System;
using AppKit;

namespace Lorvevo.Mac.Views
{
    [Register("ManualDownloadsView")]
    public partial class ManualDownloadsView : NSView
    {
        // Called when created from unmanaged code
        public ManualDownloadsView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public ManualDownloadsView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

		// Shared initialization code
		void Initialize()
        {
            WantsLayer = true;
            Layer.BackgroundColor = NSColor.White.CGColor;
        }
    }
}
