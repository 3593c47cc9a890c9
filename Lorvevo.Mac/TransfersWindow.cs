/*
 * Registers an NSWindow subclass for nib loading. Its constructors and AwakeFromNib only defer to
 * NSWindow, and it overrides CanBecomeKeyWindow and CanBecomeMainWindow to always return true, so
 * the window can take keyboard focus and main status whatever its style.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac
{
    [Register ("TransfersWindow")]
    public class TransfersWindow : NSWindow
    {
        public TransfersWindow (IntPtr handle) : base (handle)
        {
            
        }

        [Export ("initWithCoder:")]
        public TransfersWindow (NSCoder coder) : base (coder)
        {
            
        }

        public override void AwakeFromNib ()
        {
            base.AwakeFromNib ();
        }

        public override bool CanBecomeKeyWindow
        {
            get
            {
                return true;
            }
        }

        public override bool CanBecomeMainWindow
        {
            get
            {
                return true;
            }
        }
    }
}
