namespace DesktopItem {
	/// <summary>
	/// What the owner shares: a region of the screen, one chosen window, or whichever window is
	/// active.
	/// </summary>
	public enum CaptureMethod {
		Region,
		Window,
		ActiveWindow
	}
}
