/*
 * Registers an NSWindow subclass under its own name so nibs can create it; both constructors and
 * AwakeFromNib only defer to NSWindow.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac
{
    [Register ("SettingsWindow")]
    public class SettingsWindow : NSWindow
    {
        public SettingsWindow (IntPtr handle) : base (handle)
        {

		}

		[Export ("initWithCoder:")]
        public SettingsWindow (NSCoder coder) : base (coder)
        {

		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
        } 
    }
}
