/*
 * Tests screen sharing and remote pointing with two Desktop items on the same item key: an owner
 * and a viewer, each on its own dictionary connection, so every change the owner makes reaches the
 * viewer only through the server. The constructor writes the user, place, colour and item keys,
 * shows a magenta form over the shared region, and starts the owner. It starts the viewer only
 * after the viewer's dictionary holds what the owner published. Each test drives one side through
 * TestSupport.OnUi and waits on the other side's dictionary or windows with TestSupport.WaitFor.
 * Answer finds the modal message boxes these exchanges raise and answers them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Collabrary;
using DesktopItem;
using GroupLab.Networking;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Screen sharing and remote pointing, through the real Desktop item of an
	/// owner and of a viewer, each on a dictionary of its own, on the keys the model writes.
	/// </summary>
	public class DesktopItemTests : IDisposable
	{
		// The region that a new RegionCapture shares: (100,100) to (420,340).
		private static readonly Rectangle REGION = new Rectangle(100, 100, 320, 240);

		/// <summary>
		/// Two connections rather than one, so a write by one side shows on the other only after it
		/// has gone through the server.
		/// </summary>
		private SharedDictionary ownerSd, viewerSd;
		private Desktop owner, viewer;
		private string itemKey;
		private Form cover;

		public DesktopItemTests()
		{
			// A fresh Guid in every key keeps this test's place, users and item apart from those
			// of any other test.
			string id = Guid.NewGuid().ToString();
			string placeKey = "/places/" + id;
			string ownerKey = "/users/`owner" + id + "`";
			string viewerKey = "/users/`viewer" + id + "`";
			itemKey = placeKey + "/items/" + Guid.NewGuid();
			ownerSd = TestSupport.Connect();
			viewerSd = TestSupport.Connect();
			// These names are what the dialogs show later: the owner's request box names "Victor
			// Viewer", and a refusal sent to the viewer names "Olive Owner".
			ownerSd[ownerKey] = "Olive Owner";
			ownerSd[ownerKey + "/online"] = "online";
			viewerSd[viewerKey] = "Victor Viewer";
			viewerSd[viewerKey + "/online"] = "online";
			ownerSd[placeKey] = "Lab";
			Map colour = new Map();
			colour["red"] = 200;
			colour["green"] = 220;
			colour["blue"] = 160;
			ownerSd[placeKey + "/colour"] = colour;
			Map item = new Map();
			item["type"] = "Screen Sharing";
			item["owner"] = ownerKey;
			item["place"] = placeKey;
			// The item map is written last, once the owner and place keys it names exist.
			ownerSd[itemKey] = item;

			// What the owner shows in the shared region.
			cover = TestSupport.OnUi(() =>
			{
				Form f = new Form();
				f.FormBorderStyle = FormBorderStyle.None;
				f.StartPosition = FormStartPosition.Manual;
				f.ShowInTaskbar = false;
				f.Bounds = REGION;
				f.BackColor = Color.Magenta;
				f.Show();
				f.Refresh();
				return f;
			});
			// Gives the cover form time to paint before the owner first captures the region.
			System.Threading.Thread.Sleep(300);

			TestSupport.OnUi(() =>
			{
				owner = new Desktop();
				owner.StartItem(ownerSd, itemKey, true, ownerKey);
			});
			// Starts the viewer only once the owner's desktoprequestbig key and the place colour
			// have reached the viewer's dictionary.
			TestSupport.WaitFor(() => viewerSd.Contains(itemKey + "/desktoprequestbig") && viewerSd.Contains(placeKey + "/colour"), "the viewer sees the item");
			TestSupport.OnUi(() =>
			{
				viewer = new Desktop();
				viewer.StartItem(viewerSd, itemKey, false, viewerKey);
			});
		}

		public void Dispose()
		{
			TestSupport.OnUi(() =>
			{
				// Stops the viewer before the owner; the owner's telepointer is hidden as well,
				// because a test may have left it showing.
				viewer.StopItem();
				owner.StopItem();
				owner.RP_Telepointer.Hide();
				cover.Close();
			});
			viewerSd.Close();
			ownerSd.Close();
		}

		[Fact]
		public void OwnersStartPublishesAThumbnailThatTheViewerDecodes()
		{
			TestSupport.WaitFor(() => viewerSd[itemKey + "/desktopsmall"] is Collabrary.Buffer, "the thumbnail arrives");
			// The 320 by 240 region fitted into 128 by 128 keeps its 4:3 shape, which gives 128 by
			// 96.
			Assert.Equal(Color.Magenta.ToArgb(), CentreOfViewersThumbnail(new Size(128, 96)));

			// An update publishes what the region shows now, and the viewer is told of it.
			int changes = 0;
			TestSupport.OnUi(() =>
			{
				viewer.ImageChanged += delegate { changes++; };
				// The cover turns cyan, and the Sleep that follows lets it repaint before
				// UpdateImage captures it again.
				cover.BackColor = Color.Cyan;
				cover.Refresh();
			});
			System.Threading.Thread.Sleep(300);
			TestSupport.OnUi(() => owner.UpdateImage());
			TestSupport.WaitFor(() => changes > 0, "the viewer hears of the update");
			// This polls as well, because the thumbnail the viewer shows may change some time
			// after ImageChanged is raised.
			TestSupport.WaitFor(() => CentreOfViewersThumbnail(new Size(128, 96)) == Color.Cyan.ToArgb(), "the viewer shows the update");
		}

		[Fact]
		public void ViewersWindowHoldsTheBigImageUntilItCloses()
		{
			TestSupport.WaitFor(() => viewerSd[itemKey + "/desktopsmall"] != null, "the thumbnail arrives");
			TestSupport.OnUi(() => viewer.SeparateItem());
			TestSupport.WaitFor(() => viewerSd[itemKey + "/desktopbig"] is Collabrary.Buffer, "the big image arrives");
			// The big image is not scaled: it has the region's full 320 by 240 size.
			Assert.Equal(REGION.Size, TestSupport.OnUi(() => viewer.GetBigImageSize()));
			Tile tile = TestSupport.OnUi(() => (Tile)owner.GetTile(100));
			Assert.True(TestSupport.OnUi(() => tile.BorderVisible && tile.BorderColor == Color.Red), "the owner's tile shows a red border while the big image is viewed");

			TestSupport.OnUi(() => Application.OpenForms.OfType<SlaveSeparate>().Single().Close());
			TestSupport.WaitFor(() => ownerSd[itemKey + "/desktopbig"] == null && viewerSd[itemKey + "/desktopbig"] == null, "the big image is cleared");
			// Closing the separate window writes 0 to desktoprequestbig, which the owner reads as
			// the end of the request.
			Assert.Equal(0, (int)ownerSd[itemKey + "/desktoprequestbig"]);
			Assert.False(TestSupport.OnUi(() => tile.BorderVisible));
		}

		[Fact]
		public void RemotePointingOpensOnlyWhenTheOwnerGrantsIt()
		{
			TestSupport.OnUi(() => viewer.StartRemotePointing());
			Assert.Contains("Victor Viewer", Answer("Request for Remote Pointing", DialogResult.No));
			Assert.Contains("Olive Owner did not give you permission", Answer("Remote Pointing", DialogResult.OK));
			Assert.Null(TestSupport.OnUi(() => viewer.RP));

			// A second viewer asks while the first request waits: each answer reaches only the viewer it is for.
			SharedDictionary otherSd = TestSupport.Connect();
			// The second viewer gets a key of its own, so its name reaches the owner's request
			// box.
			string otherKey = "/users/`other" + Guid.NewGuid() + "`";
			otherSd[otherKey] = "Wendy Watcher";
			Desktop other = TestSupport.OnUi(() => new Desktop());
			TestSupport.OnUi(() => other.StartItem(otherSd, itemKey, false, otherKey));
			TestSupport.OnUi(() => viewer.StartRemotePointing());
			// Waits until the first request is being asked, so that both requests are waiting when
			// the second viewer asks.
			TestSupport.WaitFor(() => Application.OpenForms.Cast<Form>().Any(f => f.Modal && f.Text == "Request for Remote Pointing"), "the first request is asked");
			TestSupport.OnUi(() => other.StartRemotePointing());
			// Both boxes have the same caption, so the name in their text picks the second
			// viewer's box.
			Answer("Request for Remote Pointing", DialogResult.No, "Wendy Watcher");
			Assert.Contains("Olive Owner did not give you permission", Answer("Remote Pointing", DialogResult.OK));
			Answer("Request for Remote Pointing", DialogResult.Yes, "Victor Viewer");
			TestSupport.WaitFor(() => viewer.RP != null && viewer.RP.Visible, "the remote pointing window opens");
			TestSupport.WaitFor(() => owner.RP_Telepointer.TelepointerName == "Victor Viewer", "the owner's telepointer bears the viewer's name");
			// The refusal of the second viewer must not open or close anything for it, even though
			// the first viewer was granted.
			Assert.Null(TestSupport.OnUi(() => other.RP));
			TestSupport.OnUi(() => other.StopItem());
			otherSd.Close();
		}

		[Fact]
		public void PointingLandsOnTheScreenPointOfTheRegionOrWindow()
		{
			GrantPointing();
			TestSupport.OnUi(() => viewer.SendMouseMove(50, 25));
			// 50% of the width 320 is 160, and 100 + 160 = 260; 25% of the height 240 is 60, and
			// 100 + 60 = 160.
			TestSupport.WaitFor(() => owner.RP_Telepointer.Visible && owner.RP_Telepointer.Location == new Point(260, 160), "the telepointer is at 50%, 25% of the region");

			// Sharing a window, the percentages are of the window's bounds on the screen.
			Form window = TestSupport.OnUi(() =>
			{
				Form f = new Form();
				f.FormBorderStyle = FormBorderStyle.None;
				f.StartPosition = FormStartPosition.Manual;
				f.Bounds = new Rectangle(600, 300, 200, 100);
				f.Show();
				return f;
			});
			System.Threading.Thread.Sleep(300);
			TestSupport.OnUi(() => owner.ChangeCaptureMethod(CaptureMethod.Window, window.Handle));
			TestSupport.OnUi(() => viewer.SendMouseMove(50, 50));
			// The window is at (600,300) and 200 by 100, so 50% gives 600 + 100 = 700 and 300 + 50
			// = 350.
			TestSupport.WaitFor(() => owner.RP_Telepointer.Location == new Point(700, 350), "the telepointer is at the window's centre");

			TestSupport.OnUi(() => viewer.EndMouseMove());
			TestSupport.WaitFor(() => !owner.RP_Telepointer.Visible, "the telepointer hides");
			TestSupport.OnUi(() => window.Close());
		}

		[Fact]
		public void ChatReachesTheOwnerAndTheOwnerCanStopThePointing()
		{
			GrantPointing();
			TestSupport.OnUi(() => viewer.SendMessage("look here"));
			TestSupport.WaitFor(() => ownerSd[itemKey + "/chatitem"] is string, "the chat item is recorded");
			string chat = (string)ownerSd[itemKey + "/chatitem"];
			Assert.Equal("Chat", ((Map)ownerSd[chat])["type"]);
			TestSupport.WaitFor(() => ownerSd[chat + "/messages"] is SharedDictionary.Vector, "the message reaches the owner");
			Map message = (Map)((SharedDictionary.Vector)ownerSd[chat + "/messages"])[0];
			Assert.Equal("look here", message["message"]);
			Assert.Equal("Victor Viewer", message["sender"]);
			TestSupport.WaitFor(() => viewer.RP.Controls.OfType<RichTextBox>().Any(b => b.ReadOnly && b.Text.Contains("look here")), "the viewer's log shows it");

			// The viewer presses past the image's right edge: nothing is sent. Then on the picture: a
			// marker there, the telepointer on the owner's screen.
			PictureBox picture = TestSupport.OnUi(() => viewer.RP.Controls.OfType<PictureBox>().Single());
			Size shown = TestSupport.OnUi(() => picture.Image.Size);
			// OnMouseDown is protected, so it is called through reflection; this presses the
			// picture without real mouse input.
			Action<int, int> press = (x, y) => TestSupport.OnUi(() => typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(picture, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) }));
			// The press lands 5 pixels past the image's right edge, outside the picture.
			press(shown.Width + 5, shown.Height / 2);
			Assert.Null(TestSupport.OnUi(() => viewerSd[itemKey + "/desktoppointing"]));
			press(shown.Width / 2, shown.Height / 2);
			TestSupport.WaitFor(() => owner.RemoteActivityOccurring() && owner.RP_Telepointer.Visible, "the owner sees the pointing");

			TestSupport.OnUi(() => owner.KillRemoteActivity());
			Assert.Contains("Olive Owner has stopped remote activity", Answer("Stop Remote Activity", DialogResult.OK));
			// Stopping from the owner's side has to end the activity on both sides and hide the
			// telepointer.
			TestSupport.WaitFor(() => viewer.RP == null && !owner.RemoteActivityOccurring() && !owner.RP_Telepointer.Visible, "the pointing ends");

			// Later images no longer reach the closed window.
			Image last = TestSupport.OnUi(() => picture.Image);
			// After pointing ends, ImageChanged still fires on the viewer, but the closed window's
			// picture must keep its last image.
			int changes = 0;
			TestSupport.OnUi(() => viewer.ImageChanged += delegate { changes++; });
			TestSupport.OnUi(() => owner.UpdateImage());
			TestSupport.WaitFor(() => changes > 0, "the viewer hears of the update");
			Assert.Same(last, TestSupport.OnUi(() => picture.Image));
		}

		[Fact]
		public void StoppedItemsHearNoMoreOfTheDictionary()
		{
			// The owner stops: a later request for the big image publishes nothing.
			TestSupport.OnUi(() => owner.StopItem());
			TestSupport.OnUi(() => viewer.RequestBigImage());
			// 1.Equals is used because the dictionary returns a boxed int; == on two objects would
			// compare references and never hold.
			TestSupport.WaitFor(() => 1.Equals(ownerSd[itemKey + "/desktoprequestbig"]), "the request reaches the owner");
			// The owner is stopped, so the request must not publish a big image.
			Assert.Null(TestSupport.OnUi(() => ownerSd[itemKey + "/desktopbig"]));

			// The viewer stops while its transient shows, which goes afterwards; a later status raises nothing.
			int changes = 0;
			// The transient control is created before StopItem and disposed after it, so the test
			// covers a stop while it is still shown.
			Control transient = TestSupport.OnUi(() => viewer.GetTransientFocus(new Size(128, 128)));
			TestSupport.OnUi(() => viewer.ItemChanged += delegate { changes++; });
			TestSupport.OnUi(() => viewer.StopItem());
			TestSupport.OnUi(() => transient.Dispose());
			ownerSd[itemKey + "/idlestatus"] = true;
			// The status has reached the viewer's dictionary, so a still-subscribed viewer would
			// have raised ItemChanged by now.
			TestSupport.WaitFor(() => true.Equals(viewerSd[itemKey + "/idlestatus"]), "the status reaches the viewer");
			Assert.Equal(0, changes);
		}

		/// <summary>
		/// The colour at the centre of the thumbnail the viewer shows, which must be of the size given.
		/// </summary>
		private int CentreOfViewersThumbnail(Size size)
		{
			// The image is asked for at 128 by 128 and copied into a Bitmap that the using block
			// disposes.
			using (Bitmap image = new Bitmap(TestSupport.OnUi(() => viewer.GetImage(new Size(128, 128)))))
			{
				Assert.Equal(size, image.Size);
				// For the 128 by 96 thumbnail, this reads pixel (64,48).
				return image.GetPixel(size.Width / 2, size.Height / 2).ToArgb();
			}
		}

		private void GrantPointing()
		{
			TestSupport.OnUi(() => viewer.StartRemotePointing());
			Answer("Request for Remote Pointing", DialogResult.Yes);
			TestSupport.WaitFor(() => viewer.RP != null && viewer.RP.Visible, "the remote pointing window opens");
		}

		/// <summary>
		/// Answers the message box of that caption, once it shows, and returns its text.
		/// </summary>
		private static string Answer(string caption, DialogResult result, string about = "")
		{
			Form box = null;
			// The assignment inside the predicate keeps the box that matched; the default "about"
			// is contained in every text, so it matches any box with that caption.
			TestSupport.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && f.Text == caption && BoxText(f).Contains(about))) != null, "a message box \"" + caption + "\"");
			string answer = TestSupport.OnUi(() =>
			{
				string text = BoxText(box);
				// Setting DialogResult on a modal form closes it, which answers the message box
				// with that button.
				box.DialogResult = result;
				return text;
			});
			// Mono leaves the modal loop only at a later message; then the box is no longer modal.
			TestSupport.WaitFor(() => !box.Modal, "the message box \"" + caption + "\" closes");
			return answer;
		}

		private static string BoxText(Form box)
		{
			// Mono's message box form keeps its text in this field.
			return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
		}
	}
}
