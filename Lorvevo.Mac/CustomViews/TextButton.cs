/*
 * Builds a borderless button from a text label with a pill-shaped highlight behind it, shown while
 * the pointer is inside. Setup sets the text, font and color, sizes the label to fit and can cap
 * its width. It then resizes the button to the label plus 10 points and adds a hover tracking area
 * for those bounds, so hover only reacts after Setup. SetUnderline restyles the current text.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac.CustomViews;

[Register("TextButton")]
public class TextButton : NSButton
{
    private NSTextField _lblHighlight;
    private NSTextField _lblText;
    private const int PADDING = 5;

    public TextButton() {
        Init();
    }

    public TextButton(nint handle) : base(handle) {
        Init();
    }

    [Export("initWithFrame:")]
    public TextButton(CGRect frameRect) : base(frameRect) {
        Init();
    }

    void Init() {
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
        _lblHighlight.Layer.CornerRadius = Bounds.Height / 2;
        AddSubview(_lblHighlight);

        // Starting frame until Setup fits the label to its text; Setup keeps the -1 Y offset.
        _lblText = new NSTextField(new CGRect(PADDING, -1, 100, 30)) {
            Editable = false,
            Selectable = false,
            Bordered = false,
            Bezeled = false,
            DrawsBackground = false
        };
        AddSubview(_lblText);
    }

    public string TextValue => _lblText?.StringValue;

    public void Setup(string text, string fontName, float fontSize, NSColor textColor, int maxWidth = -1) {
        _lblText.StringValue = text;
        _lblText.Font = NSFont.FromFontName(fontName, fontSize);
        _lblText.TextColor = textColor;

        // Measured before the wrapping settings below, so the width and height read afterwards are
        // the text's natural size.
        _lblText.SizeToFit();
        
        _lblText.UsesSingleLineMode = false;
        _lblText.Cell.Wraps = true;
        _lblText.Cell.Scrollable = false;
        // When the width is capped, the text ends in an ellipsis instead of widening the button.
        _lblText.LineBreakMode = NSLineBreakMode.TruncatingTail;

        nfloat textWidth = _lblText.Frame.Width;
        nfloat textHeight = _lblText.Frame.Height;
        // Only a positive maxWidth caps the width; the default -1 keeps the natural width. A
        // natural width of 200 with maxWidth 150 gives a text width of 140 and a 150-point button.
        if (maxWidth > 0) {
            if (_lblText.Frame.Width + 10 > maxWidth) {
                textWidth = maxWidth - 10;
            }
        }

        // Width is the text plus 10, which is PADDING on each side.
        Frame = new CGRect(Frame.X, Frame.Y, textWidth + 10, textHeight);

        _lblText.Frame = new CGRect(PADDING, -1, textWidth, textHeight);

        _lblHighlight.Frame = Bounds;
        // A radius of half the final height gives round ends.
        _lblHighlight.Layer.CornerRadius = _lblHighlight.Frame.Height / 2;

        NSTrackingArea trackingArea = new NSTrackingArea(Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways, this, null);
        AddTrackingArea(trackingArea);
    }

    public NSTextField TextLabel => _lblText;

    public void SetUnderline() {
        var text = new NSMutableAttributedString(_lblText.StringValue);
        // Covers the whole current string, so it must run after the text is set.
        text.AddAttribute(NSStringAttributeKey.UnderlineStyle, new NSNumber(1), new NSRange(0, text.Length));
        _lblText.AttributedStringValue = text;
    }

    public void SetHighlightColor(NSColor color) {
        if (_lblHighlight != null) {
            _lblHighlight.BackgroundColor = color;
        }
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
