using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac
{
    [Register("BackupPreferencesView")]
    public class BackupPreferencesView : NSView
    {
        #region Constructors

        // Called when created from unmanaged code
        public BackupPreferencesView(IntPtr handle) : base(handle)
        {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public BackupPreferencesView(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Shared initialization code
        void Initialize()
        {
            // WantsLayer is set before the background colour because Layer only exists once the
            // view is layer-backed.
            WantsLayer = true;
            Layer.BackgroundColor = NSColor.White.CGColor;
        }

        #endregion
    }
}
