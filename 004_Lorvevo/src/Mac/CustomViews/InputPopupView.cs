using System;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac.CustomViews;

/// <summary>
/// Dimmed overlay asking for a name, with an image, a title and Cancel/Create buttons. Create is
/// disabled while the name is empty; the overlay closes when the callback returns true and stays
/// open on false.
/// </summary>
public class InputPopupView : NSView {
	public delegate Task<bool> CreateDelegate(string name);

	private NSImageView _imgView;
	private NSTextField _lblTitle;
	private InputTextBox _txtName;
	private BackgroundButton _btnCreate;
	private CreateDelegate _positiveCallback;

	public InputPopupView(CGRect frameRect) : base(frameRect) {
		WantsLayer = true;
		Layer.BackgroundColor = NSColor.FromDeviceRgba(0, 0, 0, 100).CGColor;

		var box = new NSView(new CGRect((Bounds.Width - 440) / 2, (Bounds.Height - 280) / 2, 440, 280)) {
			WantsLayer = true
		};
		box.Layer.BackgroundColor = NSColor.White.CGColor;
		box.Layer.CornerRadius = 4f;
		AddSubview(box);

		_imgView = new NSImageView(new CGRect(200, 225, 40, 34));
		box.AddSubview(_imgView);

		_lblTitle = new NSTextField(new CGRect(20, 170, 400, 39)) {
			Font = NSFont.FromFontName("BeVietnam-Bold", 24f),
			TextColor = LorvevoColors.DarkTextColor,
			Alignment = NSTextAlignment.Center,
			Editable = false,
			Selectable = false,
			Bordered = false,
			Bezeled = false,
			DrawsBackground = false
		};
		box.AddSubview(_lblTitle);

		_txtName = new InputTextBox(new CGRect(40, 100, 360, 40));
		_txtName.Changed += TxtName_Changed;
		box.AddSubview(_txtName);

		var btnCancel = new BackgroundButton(new CGRect(40, 25, 170, 38));
		btnCancel.SetText(DesktopStrings.cancel);
		btnCancel.SetStyle(BackgroundButton.BackgroundButtonStyle.Secondary);
		btnCancel.Activated += (sender, e) => RemoveFromSuperview();
		box.AddSubview(btnCancel);

		_btnCreate = new BackgroundButton(new CGRect(230, 25, 170, 38));
		_btnCreate.SetText(DesktopStrings.desktop_create);
		_btnCreate.SetStyle(BackgroundButton.BackgroundButtonStyle.Primary);
		_btnCreate.IsDisabled = true;
		_btnCreate.Activated += BtnCreate_Activated;
		box.AddSubview(_btnCreate);
	}

	public void Setup(string title, string placeholder, string imgName, int imgWidth, int imgHeight, CreateDelegate positiveCallback) {
		_lblTitle.StringValue = title;
		_txtName.SetPlaceholder(placeholder);
		_imgView.Image = NSImage.ImageNamed(imgName);
		_imgView.Frame = new CGRect((440 - imgWidth) / 2, 225, imgWidth, imgHeight);
		_positiveCallback = positiveCallback;
	}

	void TxtName_Changed(object sender, EventArgs e) {
		_btnCreate.IsDisabled = string.IsNullOrEmpty(_txtName.StringValue);
	}

	async void BtnCreate_Activated(object sender, EventArgs e) {
		if (_btnCreate.IsDisabled || _btnCreate.IsLoading) {
			return;
		}
		_btnCreate.IsLoading = true;
		try {
			if (await _positiveCallback(_txtName.StringValue)) {
				RemoveFromSuperview();
			}
		} finally {
			_btnCreate.IsLoading = false;
		}
	}
}
