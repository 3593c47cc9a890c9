/*
 * Provides the onboarding screen's root view, which turns on layer backing and paints that layer
 * white whether it is built from a native handle or decoded from a nib.
 */
using CoreAnimation;
using CoreGraphics;
using Lorvevo.Models.Database;
using Foundation;
using Lorvevo.Desktop.Resources;
using System;
using Lorvevo.Desktop;
using AppKit;
using Microsoft.Maui.Storage;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac
{
	[Register("OnBoardingView")]
	public class OnBoardingView : NSView
	{
		public OnBoardingView (IntPtr handle) : base (handle)
		{
			Initialize();
		}

		[Export ("initWithCoder:")]
		public OnBoardingView (NSCoder coder) : base (coder)
		{
			Initialize();
		}

		private void Initialize()
		{
			this.WantsLayer = true;
			this.Layer.BackgroundColor = NSColor.White.CGColor;
		}
	}
}
