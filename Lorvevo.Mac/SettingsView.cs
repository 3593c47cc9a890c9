/*
 * Gives a registered NSView a white background by making it layer-backed and coloring its layer.
 * Both the native-handle constructor and the initWithCoder nib path run the same setup.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac
{
    [Foundation.Register (nameof(SettingsView))]
    public class SettingsView : NSView
    {
        public SettingsView (IntPtr handle) : base (handle)
        {
            this.Initialize ();
        }

        [Export ("initWithCoder:")]
        public SettingsView (NSCoder coder) : base (coder)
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
