/*
 * Draws a section header for the transfers collection view: a rounded gray bar with a title, a
 * pair of expand/collapse arrows, a hidden reload button and a close button. Each button only
 * re-raises its own event (Expanded, Collapsed, Reloaded or Closed) with the header as sender,
 * leaving the response to the owner. All subviews are created once in Init; later calls only
 * change text, color or visibility.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Mac.CustomViews;

namespace Lorvevo.Mac
{
    public class TransfersHeaderView : NSView, INSCollectionViewElement
    {
        NSTextField _lblText, _lblBg;
        ImageButton _btnExpanded, _btnCollapsed, _btnReload, _btnClose;
        /// <summary>
        /// Holds the state last passed to SetCollapsed.
        /// </summary>
        bool _collapsed;
        public event EventHandler Expanded;
        public event EventHandler Collapsed;
        public event EventHandler Reloaded;
        public event EventHandler Closed;

        //event handler for the expand arrow
        private void Expanded_Activated(object sender, EventArgs e)
        {
            this.Expanded?.Invoke(this, e);
        }

        //event handler for the collapse arrow
        private void Collapsed_Activated(object sender, EventArgs e)
        {
            this.Collapsed?.Invoke(this, e);
        }

        //event handler for the reload button
        private void Reload_Activated(object sender, EventArgs e)
        {
            this.Reloaded?.Invoke(this, e);
        }

        //event handler for the close cross
        private void Close_Activated(object sender, EventArgs e)
        {
            this.Closed?.Invoke(this, e);
        }

        public TransfersHeaderView()
        {
            Init();
        }

        public TransfersHeaderView(CGRect frame) : base(frame)
        {
            Init();
        }

        public TransfersHeaderView(IntPtr handle) : base(handle)
        {
            Init();
        }

        //create the elements of the header
        private void Init()
        {
            //create the gray background
            _lblBg = new NSTextField();
            _lblBg.DrawsBackground = true;
            _lblBg.StringValue = string.Empty;
            _lblBg.Editable = false;
            _lblBg.Selectable = false;
            _lblBg.Bezeled = false;
            _lblBg.WantsLayer = true;
            // WantsLayer is set first so that Layer exists for the corner radius.
            _lblBg.Layer.CornerRadius = 4;
            _lblBg.BackgroundColor = LorvevoColors.GrayLineColor;
            // Positions here and below are derived from Frame as it is when Init runs and are not
            // adjusted on later resizes. The 23-point bar with 10-point margins fits the 43-point
            // header height set by the layout delegate: 10 + 23 + 10.
            _lblBg.Frame = new CGRect(10, 10, Frame.Width - 20, 23);
            AddSubview(_lblBg);

            //create the title
            _lblText = new NSTextField();
            _lblText.DrawsBackground = false;
            _lblText.Editable = false;
            _lblText.Selectable = false;
            _lblText.Bezeled = false;
            _lblText.Font = NSFont.FromFontName("BeVietnam-Regular", 11);
            _lblText.TextColor = NSColor.White;
            // The title is indented to x 35 so it starts after the arrow buttons at x 16.
            _lblText.Frame = new CGRect(35, 1+5, Frame.Width, 25);
            AddSubview(_lblText);

            //create the two arrows, only one shown at a time
            _btnExpanded = new ImageButton(new CGRect(16, 13, 15, 17));
            _btnExpanded.SetImage("expanded");
            _btnExpanded.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            _btnExpanded.Activated += Expanded_Activated;
            AddSubview(_btnExpanded);

            _btnCollapsed = new ImageButton(new CGRect(16, 14, 17, 15));
            _btnCollapsed.SetImage("collapsed");
            _btnCollapsed.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            // The header starts in the expanded state, with only the expanded arrow visible at x
            // 16; SetCollapsed swaps the two.
            _btnCollapsed.Hidden = true;
            _btnCollapsed.Activated += Collapsed_Activated;
            AddSubview(_btnCollapsed);

            //create the reload button, shown only if there was an error
            _btnReload = new ImageButton(new CGRect(Frame.Width - 60, 10.5, 22, 22));
            _btnReload.SetImage("reload_white");
            _btnReload.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            _btnReload.Hidden = true;
            _btnReload.Activated += Reload_Activated;
            AddSubview(_btnReload);

            //create the close cross
            _btnClose = new ImageButton(new CGRect(Frame.Width - 35, 11.5, 20, 20));
            _btnClose.SetImage("close_white");
            _btnClose.SetHighlightColor(LorvevoColors.DarkHighlightButtonColor);
            _btnClose.Activated += Close_Activated;
            AddSubview(_btnClose);
        }

        //change the title
        public void SetText(string text)
        {
            _lblText.StringValue = text;
        }

        //hide or show the reload button on error
        public void ShowReload(bool show)
        {
            _btnReload.Hidden = !show;
        }

        //set the row to collapsed
        public void SetCollapsed(bool collapsed)
        {
            _collapsed = collapsed;
            // true shows the collapsed arrow and hides the expanded one, false does the reverse,
            // so exactly one arrow is visible after each call.
            _btnCollapsed.Hidden = !_collapsed;
            _btnExpanded.Hidden = _collapsed;
        }

        //set the background color
        public void SetBackgroundColor(NSColor color)
        {
            // Overrides the gray color set in Init.
            _lblBg.BackgroundColor = color;
        }
    }
}
