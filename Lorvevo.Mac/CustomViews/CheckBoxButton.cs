/*
 * Turns an NSButton into a custom checkbox built from an 18-point image view centered over a
 * 27-point rounded highlight field. Each click raises Activated, which toggles Checked; the setter
 * swaps the image and raises CheckedChanged. A tracking area shows the highlight while the pointer
 * is inside and hides it on exit.
 */
using CoreGraphics;
using Foundation;
using System;
using AppKit;

namespace Lorvevo.Mac.CustomViews
{
    [Register("CheckBoxButton")]
    public class CheckBoxButton : NSButton
    {
        private NSImageView _imgView;
        private NSTextField _lblHighlight;
        /// <summary>
        /// Starts false, and Init never sets Checked, so the image view stays empty until Checked
        /// is first assigned.
        /// </summary>
        private bool _checked;

        #region Public members

        public event EventHandler<bool> CheckedChanged;

        public bool Checked
        {
            get => _checked;

            set
            {
                _checked = value;
                _imgView.Image = NSImage.ImageNamed(_checked ? "check_on" : "check_off");
                // Raised on every assignment, even when the value is unchanged, and for
                // code-driven sets as well as clicks.
                CheckedChanged?.Invoke(this, _checked);
            }
        }

        #endregion Public members

        #region ctor

        public CheckBoxButton()
        {
            Init();
        }

        public CheckBoxButton(IntPtr handle) : base(handle)
        {
            Init();
        }
        
        [Export("initWithFrame:")]
        public CheckBoxButton(CGRect frameRect) : base(frameRect)
        {
            Init();
        }

        #endregion ctor

        #region Private members

        private void Init()
        {
            Bordered = false;
            // An empty title leaves only the subviews visible.
            Title = string.Empty;

            _lblHighlight = new NSTextField(new CGRect(0f, 0f, 27f, 27f));
            _lblHighlight.Editable = false;
            _lblHighlight.Selectable = false;
            _lblHighlight.Bordered = false;
            _lblHighlight.Bezeled = false;
            _lblHighlight.BackgroundColor = LorvevoColors.HighlightButtonColor;
            _lblHighlight.WantsLayer = true;
            _lblHighlight.Layer.CornerRadius = 18;
            _lblHighlight.Hidden = true;

            AddSubview(_lblHighlight);

            // An offset of 4.5 centers the 18-point image in the 27-point highlight: (27 - 18) / 2
            // = 4.5.
            _imgView = new NSImageView(new CGRect(4.5, 4.5, 18, 18));
            AddSubview(_imgView);

            // Covers the Bounds as they are during Init, and with ActiveAlways it reports enter
            // and exit even when the window is not key.
            var trackingArea = new NSTrackingArea(Bounds, NSTrackingAreaOptions.ActiveAlways | NSTrackingAreaOptions.MouseEnteredAndExited, this, null);
            AddTrackingArea(trackingArea);

            Enabled = true;
            Activated += CheckBoxButton_Activated;
        }

        private void CheckBoxButton_Activated(object sender, EventArgs e)
        {
            // Toggling goes through the property so the image and the event follow each click.
            Checked = !Checked;
        }

        #region Motion events

        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);

            _lblHighlight.Hidden = false;
        }

        public override void MouseExited(NSEvent theEvent)
        {
            base.MouseExited(theEvent);

            _lblHighlight.Hidden = true;
        }

        #endregion Motion events

        #endregion Private members
    }
}
