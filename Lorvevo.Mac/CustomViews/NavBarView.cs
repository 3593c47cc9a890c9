/*
 * Shows a breadcrumb trail: a home image button followed by one text button for each navigation
 * folder after the first. The crumbs run left to right and wrap downward when a row overflows.
 * Clicking home raises HomeClicked, and clicking a crumb raises NavFolderClicked with that crumb's
 * folder. Update rebuilds every crumb from the stored stack and returns how far the rows extend
 * below the first one.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Mac;
using Lorvevo.Models;

namespace Lorvevo.Mac.CustomViews;

[Register("NavBarView")]
public class NavBarView : NSView
{
    private const float BUTTONS_PADDING = 1f;
	private const float STARTING_Y = 312f;

	/// <summary>
	/// The home button stands for index 0. Crumb i in _buttonsList belongs to _navStack[i + 1].
	/// </summary>
	private List<NavigationFolder> _navStack;
	private ImageButton _homeButton;
	private List<TextButton> _buttonsList;

	public NavBarView() {
		Init();
	}

	public NavBarView(nint handle) : base(handle) {
		Init();
	}

	[Export("initWithFrame:")]
	public NavBarView(CGRect frameRect) : base(frameRect) {
		Init();
	}

	void Init() {
		_homeButton = new ImageButton(new CGRect(0, 311, 34, 31), 5);
		_homeButton.SetImage("home");
		_homeButton.Activated += HomeButton_Activated;
		AddSubview(_homeButton);
		_buttonsList = new List<TextButton>();
	}

	private void HomeButton_Activated(object sender, EventArgs e)
	{
        HomeClicked?.Invoke(this, e);
    }

	public event EventHandler HomeClicked;

	public event EventHandler<NavigationFolder> NavFolderClicked;

	public void SetFolderStack(List<NavigationFolder> navStack) {
		_navStack = navStack;

		Update();
	}

	/// <summary>
	/// Reads _navStack, so it needs SetFolderStack to have stored a stack first.
	/// </summary>
	public nfloat Update() {
        foreach (var btn in _buttonsList) {
			btn.RemoveFromSuperview();
			// Handlers are removed from the old buttons so discarded crumbs no longer raise
			// clicks.
			btn.Activated -= TextButton_Activated;
		}
		_buttonsList.Clear();

		var startX = _homeButton.Frame.X + _homeButton.Frame.Width + BUTTONS_PADDING;
		var startY = STARTING_Y;
		for (var i = 1; i < _navStack.Count; i++) {
			var nav = _navStack[i];
			// The last folder is the current one and gets the OkColor text.
			var isCurrent = i == _navStack.Count - 1;

			var textButton = new TextButton(new CGRect(startX, startY, 1, 1));
			textButton.Setup("> " + " " + nav.Label, "BeVietnam-Regular", 15f, isCurrent ? LorvevoColors.OkColor : LorvevoColors.DarkTextColor);
            textButton.Activated += TextButton_Activated;
			// A crumb that would pass the right edge starts a new row 30 points lower at X = 0,
			// and its width is clipped to the view width.
			if (textButton.Frame.X + textButton.Frame.Width > Frame.Width) {
				startY -= 30f;
				startX = 0f;
                textButton.Frame = new CGRect(startX, startY, Math.Min(textButton.Frame.Width, Frame.Width), textButton.Frame.Height);
			}
			_buttonsList.Add(textButton);
			AddSubview(textButton);

			startX += textButton.Frame.Width + BUTTONS_PADDING;
		}

		// Extra height used by wrapping: one wrapped row gives 312 - 282 = 30, and no wrapping
		// gives 0.
		return STARTING_Y - startY;
	}

	private void TextButton_Activated(object sender, EventArgs e)
	{
		var index = _buttonsList.IndexOf((TextButton)sender);
		// Offset by one because the first stack entry has no crumb.
		NavFolderClicked?.Invoke(this, _navStack[index + 1]);
	}
}
