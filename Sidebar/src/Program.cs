using System;
using System.Windows.Forms;

namespace Sidebar
{
	/// <summary>
	/// Starts the sidebar: the login, then the window that holds the places and their items.
	/// </summary>
	public class Program
	{
		[STAThread]
		public static void Main()
		{
			SidebarForm form = new SidebarForm();
			// Cancel on the login form ends the program.
			if (form.Login() == DialogResult.OK)
			{
				Application.Run(form);
			}
		}
	}
}
