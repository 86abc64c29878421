/*
 * Drives the sidebar program end to end on the shared UI thread, in a fresh temporary working
 * directory holding a copy of CB.ini. It logs in through the modal login form, then creates and
 * joins a place, and finally waits for the user's own presence tile. Private controls and the
 * model are reached by reflection through Field. Each outcome is awaited with WaitFor, which polls
 * on the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CbModel;
using Sidebar;
using Xunit;

namespace Tests
{
	public class SidebarTests
	{
		/// <summary>
		/// Reads a private instance field by name; a misspelt name makes GetField return null, so
		/// the call throws.
		/// </summary>
		private static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
		}

		[Fact]
		public void JoinedPlaceShowsOwnPresenceTile()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(Path.Combine(dir, "items"));
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CB.ini"), Path.Combine(dir, "CB.ini"));
			string oldDir = Environment.CurrentDirectory;
			Environment.CurrentDirectory = dir;
			typeof(ItemFactory).GetField("factory", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			SidebarForm form = null;
			try
			{
				// As Main does: the window, then the login (modal), then the window shown.
				TestSupport.OnUi(delegate { form = new SidebarForm(); });
				// BeginInvoke rather than OnUi: Login shows a modal dialog, so Invoke would block
				// this thread until the dialog closed, and the login form could never be filled.
				TestSupport.Ui.BeginInvoke((Action)delegate
				{
					if (form.Login() == DialogResult.OK)
						form.Show();
				});
				TestSupport.WaitFor(() => Application.OpenForms.OfType<PromptForLoginForm>().Any(), "the login form shows");
				TestSupport.OnUi(delegate
				{
					PromptForLoginForm login = Application.OpenForms.OfType<PromptForLoginForm>().First();
					Field<TextBox>(login, "nameText").Text = "Ann";
					Field<TextBox>(login, "emailText").Text = "ann@sidebar.test";
					Field<TextBox>(login, "locationText").Text = "127.0.0.1";
					Field<TextBox>(login, "serverNameText").Text = TestSupport.Port.ToString();
					Field<Button>(login, "okBtn").PerformClick();
				});
				// A non-null Owner on the model is taken as the sign that login finished;
				// visibility alone would not show it.
				TestSupport.WaitFor(() => form.Visible && Field<MainModel>(form, "model").Owner != null, "the user is logged in");

				TestSupport.OnUi(delegate
				{
					Field<TextBox>(form, "newPlaceText").Text = "Lab";
					Field<Button>(form, "createBtn").PerformClick();
				});
				ListBox places = TestSupport.OnUi(() => Field<ListBox>(form, "placesList"));
				TestSupport.WaitFor(() => places.Items.OfType<Place>().Any(p => p.Name == "Lab"), "the place is listed");

				TestSupport.OnUi(delegate
				{
					places.SelectedItem = places.Items.OfType<Place>().First(p => p.Name == "Lab");
					Field<Button>(form, "joinBtn").PerformClick();
				});
				FlowLayoutPanel joined = TestSupport.OnUi(() => Field<FlowLayoutPanel>(form, "joinedPanel"));
				// The tile sits three levels down: joinedPanel, then PlacePanel, then TileFrame.
				TestSupport.WaitFor(() => joined.Controls.OfType<PlacePanel>()
					.SelectMany(p => p.Controls.OfType<TileFrame>())
					.Any(f => f.Controls.OfType<PresenceItem.PresenceTile>().Any()), "the own presence tile shows");
			}
			finally
			{
				// form stays null if its constructor threw, hence the check.
				TestSupport.OnUi(delegate { if (form != null) form.Close(); });
				Environment.CurrentDirectory = oldDir;
			}
		}
	}
}
