/*
 * Lays out a borderless button as an icon, or a small spinner in its place, followed by a bold
 * text label. On every layout pass the button resizes its own frame to fit that content. SetImage
 * stores the icon size that Layout reads, and SetText changes the label. A rounded highlight label
 * covering the bounds appears while the pointer is inside and hides when it leaves.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac.CustomViews;

[Register("ImageTextButton")]
public class ImageTextButton : NSButton
{
    private const int PADDING = 6;
    private const int SPACING = 6;

    private const int LOADER_SIZE = 15;

    private NSTextField _lblHighlight;
    private NSTextField _lblText;
    private NSImageView _imgView;
    private NSProgressIndicator _loader;

    /// <summary>
    /// Icon size set by SetImage. Until that call both are zero, so Layout gives the image view no
    /// size and the text starts right after the padding and spacing.
    /// </summary>
    private float _imgWidth;
    private float _imgHeight;

    public ImageTextButton() {
        Init();
    }

    public ImageTextButton(nint handle) : base(handle) {
        Init();
    }

    [Export("initWithFrame:")]
    public ImageTextButton(CGRect frameRect) : base(frameRect) {
        Init();
    }

    private void Init(int padding = 0) {
        Title = string.Empty;
        Image = null;
        Bordered = false;

        _lblHighlight = new NSTextField(Bounds) {
            Editable = false,
            Selectable = false,
            Bordered = false,
            Bezeled = false,
            BackgroundColor = LorvevoColors.HighlightButtonColor,
            WantsLayer = true,
            Hidden = true
        };
        // Half the height gives round ends. This uses the Bounds at construction, and Layout later
        // changes the width without touching the radius.
        _lblHighlight.Layer.CornerRadius = Bounds.Height / 2;
        AddSubview(_lblHighlight);

        // Starting square of the width minus padding. Layout replaces it with the size stored by
        // SetImage.
        _imgView = new NSImageView(new CGRect(PADDING, PADDING, Frame.Width - PADDING * 2, Frame.Width - PADDING * 2));
        AddSubview(_imgView);

        _loader = new NSProgressIndicator(new CGRect(PADDING, PADDING, LOADER_SIZE, LOADER_SIZE)) {
            Style = NSProgressIndicatorStyle.Spinning,
            Hidden = true
        };
        AddSubview(_loader);

        // Starting frame only; Layout sizes the text to fit and moves it.
        _lblText = new NSTextField(new CGRect(PADDING + _imgView.Frame.Width + SPACING, 0, Frame.Width, Frame.Height - padding * 2)) {
            Font = NSFont.FromFontName("BeVietnam-Bold", 15f),
            TextColor = LorvevoColors.OkColor,
            Editable = false,
            Selectable = false,
            Bordered = false,
            Bezeled = false,
            DrawsBackground = false
        };
        AddSubview(_lblText);

        // InVisibleRect makes the tracking area follow the visible bounds, so after Layout changes
        // the width, hover enter and exit follow the resized button.
        NSTrackingArea trackingArea = new NSTrackingArea(Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways | NSTrackingAreaOptions.InVisibleRect, this, null);
        AddTrackingArea(trackingArea);
    }

    public override void Layout() {
        base.Layout();

        // Sized first so the label's width and height read below match the current text.
        _lblText.SizeToFit();

        _loader.Frame = new CGRect(PADDING, (Frame.Height - LOADER_SIZE) / 2, LOADER_SIZE, LOADER_SIZE);
        _imgView.Frame = new CGRect(PADDING, (Frame.Height - _imgHeight) / 2, _imgWidth, _imgHeight);
        // Centers vertically with a 3-point shift. For a 30-point frame and an 18-point label, y =
        // (30 - 18 - 3) / 2 = 4.5.
        _lblText.Frame = new CGRect(PADDING + _imgView.Frame.Width + SPACING, (Frame.Height - _lblText.Frame.Height - 3) / 2, _lblText.Frame.Width, _lblText.Frame.Height);

        // Padding on both sides plus icon, spacing and text. A 16-point icon and 60-point text
        // give 6*2 + 16 + 6 + 60 = 94.
        var w = PADDING * 2 + _imgView.Frame.Width + SPACING + _lblText.Frame.Width;
        // Right alignment keeps the right edge fixed by moving X by the change in width: a frame
        // at X = 100 with width 120 becomes X = 126 with width 94. Otherwise the left edge stays
        // put.
        if (Alignment == NSTextAlignment.Right) {
            Frame = new CGRect(Frame.X + (Frame.Width - w), Frame.Y, w, Frame.Height);
        }
        else {
            Frame = new CGRect(Frame.X, Frame.Y, w, Frame.Height);    
        }
        
        // Runs after the frame change so the highlight covers the new bounds.
        _lblHighlight.Frame = Bounds;
    }

    public void SetImage(string imageName, float width, float height) {
        _imgView.Image = NSImage.ImageNamed(imageName);
        _imgHeight = height;
        _imgWidth = width;
    }

    /// <summary>
    /// The spinner and the icon share the same left position, and only one of them is shown at a
    /// time.
    /// </summary>
    public void SetLoading(bool loading) {
        if (loading) {
            _imgView.Hidden = true;
            _loader.Hidden = false;
            _loader.StartAnimation(this);
        }
        else {
            _imgView.Hidden = false;
            _loader.Hidden = true;
            _loader.StopAnimation(this);
        }
    }

    public void SetText(string text) {
        _lblText.StringValue = text;
    }

    public override void MouseEntered(NSEvent theEvent) {
        base.MouseEntered(theEvent);
        _lblHighlight.Hidden = false;
    }

    public override void MouseExited(NSEvent theEvent) {
        base.MouseExited(theEvent);
        _lblHighlight.Hidden = true;
    }
}
