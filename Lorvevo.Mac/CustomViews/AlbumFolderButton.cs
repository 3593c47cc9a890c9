/*
 * An NSButton subclass that stacks a hover highlight, a selection marker, an image and a text
 * label, and raises Clicked or DoubleClicked from mouse-down events. Callers bind it to either an
 * album column or a folder column through SetAlbumColumn or SetFolderColumn, which fill the label
 * and show or hide the selection marker. RefreshSelection later re-reads the selected flag from
 * whichever column is bound. SetImage stores the image size so Layout can center the image
 * vertically, and a tracking area toggles the highlight as the pointer enters and leaves.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Models;

namespace Lorvevo.Mac.CustomViews
{
    /// <summary>
    /// Register makes the class known to the Objective-C runtime under this name, so nibs and
    /// storyboards can create it.
    /// </summary>
    [Register("AlbumFolderButton")]
    public class AlbumFolderButton : NSButton
    {
        private NSTextField _lblHighlight;
        private NSTextField _lblSelected;
        private NSTextField _lblText;
        private NSImageView _imgView;
        /// <summary>
        /// These stay zero until SetImage runs, so Layout gives the image a zero-size frame before
        /// then.
        /// </summary>
        private float _imgWidth;
        private float _imgHeight;

        public event EventHandler<EventArgs> Clicked;
		public event EventHandler<EventArgs> DoubleClicked;

		public AlbumColumn AlbumColumn { get; private set; }
        public FolderColumn FolderColumn { get; private set; }

        #region constructor
        public AlbumFolderButton()
        {
            this.Init();
        }
        public AlbumFolderButton(IntPtr handle) : base(handle)
        {
            this.Init();
        }
        [Export("initWithFrame:")]
        public AlbumFolderButton(CGRect frameRect) : base(frameRect)
        {
            this.Init();
        }
        private void Init()
        {
			this.Title = string.Empty;
            this.Bordered = false;
            // Both background fields take Bounds as they are at Init; views added later draw on
            // top, so the selection marker covers the highlight and the image and text sit above
            // both.
            this._lblHighlight = new NSTextField(this.Bounds);
            this._lblHighlight.Editable = false;
            this._lblHighlight.Selectable = false;
            this._lblHighlight.Bordered = false;
            this._lblHighlight.Bezeled = false;
            this._lblHighlight.BackgroundColor = LorvevoColors.HighlightButtonColor;
            this._lblHighlight.Hidden = true;
            this.AddSubview(this._lblHighlight);
            this._lblSelected = new NSTextField(this.Bounds);
            this._lblSelected.Editable = false;
            this._lblSelected.Selectable = false;
            this._lblSelected.Bordered = false;
            this._lblSelected.Bezeled = false;
            this._lblSelected.BackgroundColor = LorvevoColors.OkColor;
            this._lblSelected.Hidden = true;
            this.AddSubview(this._lblSelected);
            this._imgView = new NSImageView();
            this._imgView.ImageScaling = NSImageScale.AxesIndependently;
            this.AddSubview(this._imgView);

            // This frame is fixed and is not changed by Layout.
            this._lblText = new NSTextField(new CGRect(65, 16, 158, 30));
            this._lblText.Font = NSFont.FromFontName("BeVietnam-Regular", 12);
            this._lblText.TextColor = NSColor.Black;
            this._lblText.Editable = false;
            this._lblText.Selectable = false;
            this._lblText.Bordered = false;
            this._lblText.Bezeled = false;
            this._lblText.DrawsBackground = false;
            this.AddSubview(this._lblText);
            // The area covers Bounds as they are during Init; ActiveAlways delivers enter and exit
            // events even when the window is not key.
            var area = new NSTrackingArea(
                this.Bounds,
                NSTrackingAreaOptions.ActiveAlways | NSTrackingAreaOptions.MouseEnteredAndExited,
                this, null);
            this.AddTrackingArea(area);

			this.WantsLayer = true;
			this.Layer.BorderColor = LorvevoColors.GrayLineColor.CGColor;
 			this.Layer.BorderWidth = 1f;
		}
        #endregion

        #region public

        public override void Layout()
        {
            base.Layout();

            // With a frame height of 62 and an image height of 30, the image's y is (62 - 30) / 2
            // = 16.
            this._imgView.Frame = new CGRect(16, (this.Frame.Height - this._imgHeight) / 2, this._imgWidth,
                this._imgHeight);
        }
        public override void MouseDown(NSEvent theEvent)
        {
            base.MouseDown(theEvent);

            // The first click of a double click already raised Clicked, so a double click gives
            // Clicked then DoubleClicked; counts of three or more raise nothing.
            if (theEvent.ClickCount == 2 )
            {
                this.DoubleClicked?.Invoke(this, null);
                return ;
            }
            if (theEvent.ClickCount == 1)
            {
                this.Clicked?.Invoke(this, null);
            }
		}
		public void SetImage(NSImage image, float width, float height)
		{
			this._imgView.Image = image;
			this._imgHeight = height;
			this._imgWidth = width;
            // Called directly so the new image size takes effect at once.
            this.Layout();
		}
        public void SetAlbumColumn(AlbumColumn ac)
        {
            this.AlbumColumn = ac;
            // Clearing the other column lets RefreshSelection tell which kind is bound.
            this.FolderColumn = null;
			this._lblText.StringValue = ac.Label;
            this._lblSelected.Hidden = !ac.IsSelected;
		}

		public void SetFolderColumn(FolderColumn fc)
		{
            this.FolderColumn = fc;
            this.AlbumColumn = null;
			this._lblText.StringValue = fc.Label;
			this._lblSelected.Hidden = !fc.IsSelected;
		}

        public void RefreshSelection()
        {
            // Needs SetAlbumColumn or SetFolderColumn to have run first, since the else branch
            // reads FolderColumn.
            if (this.AlbumColumn != null)
            {
                this._lblSelected.Hidden = !this.AlbumColumn.IsSelected;
            }
            else
            {
                this._lblSelected.Hidden = !this.FolderColumn.IsSelected;
            }
        }
        #endregion

        #region overrides
        public override void MouseEntered(NSEvent theEvent)
        {
            base.MouseEntered(theEvent);
            this._lblHighlight.Hidden = false;
        }

        public override void MouseExited(NSEvent theEvent)
        {
            base.MouseExited(theEvent);
            this._lblHighlight.Hidden = true;
        }
        #endregion
    }
}
