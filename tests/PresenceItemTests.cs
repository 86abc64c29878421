/*
 * Tests the presence item on one SharedDictionary per simulated user, all sharing one server.
 * Setup writes everything through the first user's dictionary: the users, /inicb settings, a
 * coloured place with members, and one presence item per user. Synced then waits until every
 * dictionary has seen those writes. Start builds a Presence through which a viewer sees an owner's
 * item, and Show hosts its tiles and transients in forms, since several tests need visible
 * controls. Dispose closes those forms, stops the items, removes the keys and restores /inicb and
 * the registry values the test changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GroupLab.Networking;
using Microsoft.Win32;
using PresenceItem;
using Xunit;
using Presence = PresenceItem.PresenceItem;

namespace Tests
{
	/// <summary>
	/// The presence item on real dictionaries, one per user, holding the keys the
	/// model writes: people, places with colour and members, and one presence item per member.
	/// </summary>
	public class PresenceItemTests : IDisposable
	{
		// The presence item's own key in the registry.
		private static readonly string registryRoot = (string)typeof(Presence).GetField("registryRoot", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		/// <summary>
		/// Every transient in these tests is requested at 150×150.
		/// </summary>
		private static readonly Size transientSize = new Size(150, 150);

		/// <summary>
		/// Index i in sds, users and itemKeys is user i: their dictionary, user key and presence
		/// item key.
		/// </summary>
		private readonly List<SharedDictionary> sds = new List<SharedDictionary>();
		private readonly List<string> users = new List<string>();
		private readonly List<string> itemKeys = new List<string>();
		private readonly List<string> places = new List<string>();
		private readonly List<Presence> items = new List<Presence>();
		/// <summary>
		/// The value each registry name had before the test, taken at its first change only, so
		/// Dispose restores the original and not a later test value.
		/// </summary>
		private readonly Dictionary<string, object> registry = new Dictionary<string, object>();
		/// <summary>
		/// The /inicb present before Setup, or null if none was; Dispose puts it back or removes
		/// it.
		/// </summary>
		private object inicb;
		private string place;

		/// <summary>count users, all members of one place, each with a presence item there.</summary>
		private void Setup(int count, bool log = false, bool camera = false)
		{
			// Without "true" the registry value is deleted, so the camera is off unless a test
			// asks for it.
			SetRegistry("cameraAvailable", camera ? "true" : null);
			SetRegistry("picture", null);
			for (int i = 0; i < count; i++)
			{
				sds.Add(TestSupport.Connect());
				users.Add("/users/`" + Guid.NewGuid() + "@presence.test`");
				sds[0][users[i]] = "User" + i;
			}
			SharedDictionary sd = sds[0];
			// Saved before being overwritten, so other users of the server get their settings
			// back.
			inicb = sd["/inicb"];
			Map ini = new Map();
			ini["displayAwareness"] = "true";
			ini["displayAlertButton"] = "true";
			ini["questionsbyEvent"] = "false";
			ini["loggingInSD"] = log ? "true" : "false";
			sd["/inicb"] = ini;
			// Every user is a member of this one place, and the place key also serves as the
			// parent of Synced's marks.
			place = NewPlace("Room", Enumerable.Range(0, count).ToArray());
			foreach (string user in users)
			{
				Map item = new Map();
				item["type"] = "Presence";
				item["owner"] = user;
				item["place"] = place;
				itemKeys.Add(place + "/items/" + Guid.NewGuid());
				sd[itemKeys[itemKeys.Count - 1]] = item;
			}
			Synced();
		}

		private string NewPlace(string name, params int[] members)
		{
			string key = "/places/" + Guid.NewGuid();
			places.Add(key);
			sds[0][key] = name;
			Map colour = new Map();
			colour["red"] = 120;
			colour["green"] = 170;
			colour["blue"] = 220;
			sds[0][key + "/colour"] = colour;
			foreach (int m in members)
				sds[0][key + "/member/" + Guid.NewGuid()] = users[m];
			return key;
		}

		/// <summary>Waits until every user's dictionary holds what the first one wrote so far.</summary>
		private void Synced()
		{
			// A new GUID per call means a mark left by an earlier Synced can never satisfy this
			// wait.
			string mark = place + "/mark" + Guid.NewGuid();
			sds[0][mark] = true;
			foreach (SharedDictionary sd in sds)
				TestSupport.WaitFor(() => sd.Contains(mark), "the keys reach every user");
		}

		private void SetRegistry(string name, string value)
		{
			// CreateSubKey opens the key or creates it if absent.
			RegistryKey key = Registry.CurrentUser.CreateSubKey(registryRoot);
			if (!registry.ContainsKey(name))
				registry[name] = key.GetValue(name);
			if (value == null)
				key.DeleteValue(name, false);
			else
				key.SetValue(name, value);
			key.Close();
		}

		/// <summary>The viewer's item of the owner's presence, started as the model starts it.</summary>
		private Presence Start(int viewer, int owner)
		{
			Presence p = TestSupport.OnUi(() =>
			{
				Presence item = new Presence();
				// The item is the master copy when the viewer is the owner, as in the model.
				item.StartItem(sds[viewer], itemKeys[owner], viewer == owner, users[viewer]);
				items.Add(item);
				return item;
			});
			// The item has read /inicb once isDisplayAlert is true, since Setup sets
			// displayAlertButton to true.
			TestSupport.WaitFor(() => p.isDisplayAlert, "the item reads /inicb");
			return p;
		}

		/// <summary>Puts a tile or transient in a shown window, as the sidebar does.</summary>
		private static Control Show(Control c)
		{
			TestSupport.OnUi(delegate
			{
				Form host = new Form();
				host.Text = "host";
				host.Controls.Add(c);
				host.Show();
			});
			return c;
		}

		private static T Find<T>(Control c, string name) where T : Control
		{
			// Searches all nested controls and takes the first match; a missing name throws.
			return TestSupport.OnUi(() => (T)c.Controls.Find(name, true)[0]);
		}

		public void Dispose()
		{
			TestSupport.OnUi(delegate
			{
				// ToList copies the forms first, since closing a form changes
				// Application.OpenForms while it is being walked.
				foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Text == "host" || f is InviteForm).ToList())
					f.Close();
				foreach (Presence p in items)
					p.StopItem();
			});
			if (sds.Count > 0)
			{
				// The trailing * removes each place and user key together with everything under
				// it.
				foreach (string key in places.Concat(users))
					sds[0].Remove(key + "*");
				if (inicb == null)
					sds[0].Remove("/inicb");
				else
					sds[0]["/inicb"] = inicb;
			}
			foreach (SharedDictionary sd in sds)
				sd.Close();
			foreach (KeyValuePair<string, object> value in registry)
				SetRegistry(value.Key, value.Value as string);
		}

		[Fact]
		public void OwnerStatusMessageAndPictureReachAViewer()
		{
			// Logging is on so the status change is also written to the place's log.
			Setup(2, log: true);
			Presence own = Start(0, 0), seen = Start(1, 0);
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
			using (Bitmap red = new Bitmap(40, 30))
			{
				using (Graphics g = Graphics.FromImage(red))
					g.Clear(Color.Red);
				red.Save(file, ImageFormat.Png);
			}
			try
			{
				Control mine = Show(TestSupport.OnUi(() => own.GetTransientFocus(transientSize)));
				TestSupport.OnUi(delegate
				{
					// The status is set the way the user sets it, through the owner's transient
					// combo box.
					Find<ComboBox>(mine, "statusBox").SelectedItem = "On the Phone";
					own.Message = "back at 3";
					own.SetPicture(file);
				});
				TestSupport.WaitFor(() => seen.Status == "On the Phone" && seen.Message == "back at 3", "status and message reach the viewer");
				TestSupport.WaitFor(delegate
				{
					using (Bitmap b = (Bitmap)seen.GetPicture(new Size(40, 30)))
						return b.GetPixel(20, 15).R > 200 && b.GetPixel(20, 15).G < 60;
				}, "the picture reaches the viewer");

				Control theirs = Show(TestSupport.OnUi(() => seen.GetTransientFocus(transientSize)));
				Assert.Equal("On the Phone", TestSupport.OnUi(() => Find<Label>(theirs, "statusLbl").Text));
				Assert.Equal("back at 3", TestSupport.OnUi(() => Find<Label>(theirs, "messageLbl").Text));
				// The owner's transient logs the status it sets.
				TestSupport.WaitFor(() => (string)((Map)sds[1][place + "/status_item"])["status"] == "On the Phone", "the status change is logged");
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void TileStageFollowsFocusAndNimbusAndTheOverlayTheOwnersAwareness()
		{
			Setup(2);
			// Users 0 and 1 each own their item and view the other's; seen is user 1 viewing user
			// 0, and seenBack is the reverse.
			Presence own = Start(0, 0), ownOther = Start(1, 1), seen = Start(1, 0), seenBack = Start(0, 1);
			Control tile = Show(TestSupport.OnUi(() => seen.GetTile(60)));
			Func<string> stage = () => Find<PictureBox>(tile, "pictureBox").Visible ? "picture"
				: Find<Label>(tile, "messageLbl").Visible ? "message"
				: Find<Label>(tile, "nameLbl").Text == "User0" ? "name" : "status";

			// Height follows focus times the owner's nimbus over 100, with nimbus starting at 100:
			// focus 60 gives 60 and the picture stage.
			TestSupport.WaitFor(() => tile.Height == 60 && stage() == "picture", "focus 60 shows the picture");
			TestSupport.OnUi(() => own.Nimbus = 50);
			// 60 × 50 / 100 = 30, which drops the picture and leaves the message.
			TestSupport.WaitFor(() => tile.Height == 30 && stage() == "message", "nimbus 50 leaves the message");
			TestSupport.OnUi(() => seen.GetTile(30));
			// 30 × 50 / 100 = 15 leaves only the name.
			TestSupport.WaitFor(() => tile.Height == 15 && stage() == "name", "focus 30 leaves the name");
			TestSupport.OnUi(() => own.Nimbus = 20);
			// 30 × 20 / 100 = 6 leaves only the status colour.
			TestSupport.WaitFor(() => tile.Height == 6 && stage() == "status", "nimbus 20 leaves the colour");

			// The overlay: how aware the owner is of the viewer, the owner's focus on the viewer
			// times the viewer's own nimbus.
			TestSupport.OnUi(() => seenBack.GetTile(40));
			TestSupport.OnUi(() => ownOther.Nimbus = 50);
			// 40 × 50 / 100 = 20: user 0's focus on user 1 times user 1's nimbus.
			TestSupport.WaitFor(() => seen.OwnerAwareness == 20, "the owner's awareness follows focus and nimbus");
			Label name = Find<Label>(tile, "nameLbl");
			// An awareness of 20 makes the overlay 0.2 of the name label's width.
			TestSupport.WaitFor(() => Find<Label>(tile, "ownerAwarenessLbl").Width == (int)(0.2f * name.Width), "the overlay covers a fifth of the name");

			// Disposed, a transient and the tile are let go: the presence no longer calls them.
			Control transient = Show(TestSupport.OnUi(() => seen.GetTransientFocus(transientSize)));
			TestSupport.OnUi(delegate
			{
				transient.Dispose();
				seen.StopItem();
			});
			// A null event field means no handlers remain from the disposed transient or the
			// stopped tile.
			Assert.Null(typeof(Presence).GetField("OwnerAwarenessChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(seen));
		}

		[Fact]
		public void IdleTurnsOnlineToAwayAndBackButLeavesAStatusSetByHand()
		{
			Setup(1);
			Presence own = Start(0, 0);
			// Taken through reflection so the test can move the idle limit.
			IdleInputTracker idle = (IdleInputTracker)typeof(Presence).GetField("idle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(own);

			// Moving the idle time limit below or above the time since the last input is what 5
			// minutes without or with input does on the next tick.
			TestSupport.OnUi(() => idle.Interval = 0);
			TestSupport.WaitFor(() => own.Status == "Away", "idle turns Online to Away");
			TestSupport.OnUi(() => idle.Interval = int.MaxValue);
			TestSupport.WaitFor(() => own.Status == "Online", "input turns it back");

			// A status chosen by hand is not Online, so idle must leave it alone in both
			// directions.
			TestSupport.OnUi(() => own.Status = "Busy");
			TestSupport.OnUi(() => idle.Interval = 0);
			// 1.5 s leaves room for the idle check to have run if it were going to.
			Thread.Sleep(1500);
			Assert.Equal("Busy", own.Status);
			TestSupport.OnUi(() => idle.Interval = int.MaxValue);
			Thread.Sleep(1500);
			Assert.Equal("Busy", own.Status);
		}

		[Fact]
		public void AlertFlashesTheSendersTileOnlyAndIsRemoved()
		{
			Setup(3);
			// User 0's tiles of users 1 and 2; user 1 asks for user 0's attention.
			Presence fromOne = Start(0, 1), fromTwo = Start(0, 2), toZero = Start(1, 0);
			Control one = Show(TestSupport.OnUi(() => fromOne.GetTile(100)));
			Control two = Show(TestSupport.OnUi(() => fromTwo.GetTile(100)));
			int offUi = 0, changes = 0;
			// Counts every colour change of user 1's name label, and separately any raised off the
			// UI thread.
			TestSupport.OnUi(() => Find<Label>(one, "nameLbl").BackColorChanged += delegate(object s, EventArgs e)
			{
				changes++;
				if (((Control)s).InvokeRequired)
					offUi++;
			});
			Control transient = Show(TestSupport.OnUi(() => toZero.GetTransientFocus(transientSize)));
			TestSupport.OnUi(() => Find<Button>(transient, "alertBtn").PerformClick());

			Func<Control, bool> flashing = tile =>
			{
				Color c = Find<Label>(tile, "nameLbl").BackColor;
				// The flash alternates red and yellow, so either colour shows the tile is
				// flashing.
				return c.ToArgb() == Color.Red.ToArgb() || c.ToArgb() == Color.Yellow.ToArgb();
			};
			TestSupport.WaitFor(() => flashing(one), "the sender's tile flashes");
			// The alert key sits under the place and the alerted user, user 0.
			string alert = place + "/" + users[0] + "/alert";
			TestSupport.WaitFor(() => !sds[0].Contains(alert) && !sds[1].Contains(alert), "the alert is removed");
			// The alert came from user 1, so user 2's tile must not flash.
			Assert.False(TestSupport.OnUi(() => flashing(two)));

			// The flashing is done on the UI thread, and stops when the tile is disposed.
			TestSupport.OnUi(() => fromOne.StopItem());
			// The first wait lets any change already queued finish; the count must then hold still
			// for the next 300 ms.
			Thread.Sleep(300);
			int stopped = changes;
			Thread.Sleep(300);
			Assert.Equal(stopped, changes);
			Assert.Equal(0, offUi);
		}

		[Fact]
		public void InviteFormOffersOnlyThePlacesTheOwnerLacksAndWritesTheInvitation()
		{
			Setup(2);
			// Alone has only user 1; Both has both users; Invited has user 1 and already holds an
			// invitation for user 0. Only Alone should be offered.
			string alone = NewPlace("Alone", 1);
			NewPlace("Both", 0, 1);
			string invited = NewPlace("Invited", 1);
			Map earlier = new Map();
			earlier["invitee"] = users[0];
			sds[0][invited + "/invited/" + Guid.NewGuid()] = earlier;
			Synced();
			Presence seen = Start(1, 0);
			Control transient = Show(TestSupport.OnUi(() => seen.GetTransientFocus(transientSize)));
			TestSupport.OnUi(() => Find<Button>(transient, "inviteBtn").PerformClick());

			InviteForm form = TestSupport.OnUi(() => Application.OpenForms.OfType<InviteForm>().Single());
			ListBox list = Find<ListBox>(form, "placeListBox");
			Assert.Equal(new[] { alone }, TestSupport.OnUi(() => list.Items.Cast<MiniPlace>().Select(p => p.Key).ToArray()));
			TestSupport.OnUi(delegate
			{
				list.SelectedIndex = 0;
				Find<Button>(form, "okBtn").PerformClick();
			});

			// "/invited/?" matches any one key below the place's invited key.
			TestSupport.WaitFor(() => sds[0].Contains(alone + "/invited/?"), "the invitation reaches the invitee");
			// A pattern lookup yields entries; exactly one invitation is expected, and its map is
			// taken from the entry's Value.
			Map invitation = (Map)((IEnumerable)sds[0][alone + "/invited/?"]).Cast<SharedDictionary.Entry>().Single().Value;
			Assert.Equal(new object[] { "invitation", users[1], users[0], alone },
				new[] { invitation["type"], invitation["inviter"], invitation["invitee"], invitation["place"] });
		}

		[Fact]
		public void BigVideoIsPublishedOnlyWhileAllowedAndRequested()
		{
			// The camera registry value is set, so the owner's item publishes snapshots.
			Setup(2, camera: true);
			Presence own = Start(0, 0), seen = Start(1, 0);
			TestSupport.WaitFor(() => sds[1].Contains(itemKeys[0] + "/snapshot"), "the camera publishes snapshots");

			int frames = 0, shown = 0;
			TestSupport.OnUi(delegate
			{
				// A subscription on user 0's dictionary counts every big-video frame the owner
				// publishes.
				Subscription sub = new Subscription();
				sub.Notified += delegate { frames++; };
				sub.Pattern = itemKeys[0] + "/bigImage";
				sub.Dictionary = sds[0];
				seen.BigImageChanged += delegate { shown++; };
			});
			Action none = delegate
			{
				// Waits 1.1 s first so a frame already in flight can land, then requires the count
				// to hold still for 1.5 s.
				Thread.Sleep(1100);
				int before = TestSupport.OnUi(() => frames);
				Thread.Sleep(1500);
				Assert.Equal(before, TestSupport.OnUi(() => frames));
			};

			TestSupport.OnUi(() => seen.SeparateItem());
			TestSupport.WaitFor(() => own.NumVideoRequests == 1, "the viewer's full window asks for big video");
			// The viewer has requested big video, but AllowBigVideo is still off, so no frames may
			// come.
			none();
			TestSupport.OnUi(() => own.AllowBigVideo = true);
			TestSupport.WaitFor(() => frames > 0 && shown > 0, "allowed, the frames reach the viewer's window");

			// The owner's own window shows them too, and disposes each frame the next one replaces.
			TestSupport.OnUi(() => own.SeparateItem());
			Form mine = TestSupport.OnUi(() => Application.OpenForms.OfType<MasterPresenceFull>().Single());
			PictureBox big = Find<PictureBox>(mine, "bigVideoPictureBox");
			Func<Image> next = delegate
			{
				Image last = TestSupport.OnUi(() => big.Image);
				TestSupport.WaitFor(() => big.Image != null && big.Image != last, "the owner's window shows the next frame");
				return TestSupport.OnUi(() => big.Image);
			};
			next();
			Image replaced = next();
			next();
			// Using a disposed Image throws ArgumentException, which shows the owner's window
			// disposed the frame it replaced.
			Assert.Throws<ArgumentException>(() => replaced.Width);
			TestSupport.OnUi(() => mine.Close());
			TestSupport.OnUi(() => Application.OpenForms.OfType<SlavePresenceFull>().Single().Close());
			// Closing both full windows drops the request count to zero.
			TestSupport.WaitFor(() => own.NumVideoRequests == 0, "closing gives the request back");
			none();
			TestSupport.OnUi(() => seen.SeparateItem());
			int n = TestSupport.OnUi(() => frames);
			// AllowBigVideo is still on, so a new request brings frames back.
			TestSupport.WaitFor(() => frames > n, "asked again while allowed, frames come");
			TestSupport.OnUi(() => own.AllowBigVideo = false);
			// Once big video is no longer allowed, frames stop even though the viewer's request is
			// open.
			none();
		}
	}
}
