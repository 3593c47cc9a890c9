/*
 * Gives the view a white, layer-backed background whether it is created natively by handle or
 * unarchived through initWithCoder.
 */
using System;
using Foundation;
using AppKit;

namespace Lorvevo.Mac
{
	[Register("RegisterView")]
	public class RegisterView : NSView
	{
		public RegisterView(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public RegisterView(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		private void Initialize()
		{
			WantsLayer = true;
			Layer.BackgroundColor = NSColor.White.CGColor;
		}
	}
}
