using System;
using System.Drawing;
using System.Windows.Forms;
using GroupLab.Networking;

namespace SideItem
{
	/// <summary>
	/// An item type shown in a place: the model starts it on its dictionary key and asks it for
	/// its tile, its transient (hover) control and its separate window.
	/// </summary>
	public interface IItem
	{
		void StartItem(SharedDictionary sd, string path, bool master, string currentUserKey);
		void StopItem();
		Control GetTile(int focus);
		Control GetTransientFocus(Size size);
		void SeparateItem();
		event ChangeEventHandler ItemChanged;
	}

	/// <summary>
	/// The name under which ItemFactory lists an item type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ItemNameAttribute : Attribute
	{
		private string name;

		public ItemNameAttribute(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
		}
	}

	public delegate void ChangeEventHandler(object sender, ChangeEventArgs e);

	/// <summary>
	/// Carries how important an item's change is.
	/// </summary>
	public class ChangeEventArgs : EventArgs
	{
		private int importance;

		public ChangeEventArgs(int importance)
		{
			this.importance = importance;
		}

		public int Importance
		{
			get { return importance; }
		}
	}
}
