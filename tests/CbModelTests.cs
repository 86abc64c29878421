/*
 * Tests the conferencing model end to end through a real MainModel, with a second SharedDictionary
 * client, other, acting as the server-side observer and as a second user. Each test writes CB.ini,
 * starts the model on the UI thread and then waits with TestSupport.WaitFor for the model's events
 * or for keys seen through other. The helpers build on each other: Start logs in, CreatePlace
 * waits for PlaceAdded, Join waits for SubscribedPlace, and AddItem waits for ItemAdded. Each
 * helper registers its handler before the call that raises the event. The constructor and Dispose
 * bracket every test with a private working directory, a reset ItemFactory and removal of the keys
 * the test created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CbModel;
using GroupLab.Networking;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The model through the real MainModel against the in-process server. Each test runs in
	/// a fresh working directory (CB.ini, questions.txt, an empty items folder) and starts with no
	/// ItemFactory: the factory is one per process and bound to the first model that makes an
	/// item, so it is reset before each test's model starts. A second user is a plain client.
	/// </summary>
	public class CbModelTests : IDisposable
	{
		/// <summary>
		/// Only the lines with '=' are questions, and the text after the key is what gets asked, so
		/// timed questions cycle "First question?", "Second question?", "First question?" and the
		/// middle line is passed over.
		/// </summary>
		private const string Questions = "q1=First question?\nnot a question\nq2=Second question?\n";

		/// <summary>
		/// Captured when the instance is built, before the constructor changes the working
		/// directory, so Dispose can move back to it.
		/// </summary>
		private readonly string oldDir = Environment.CurrentDirectory;
		/// <summary>
		/// A fresh folder per test instance, so the CB.ini, questions.txt and items folder of one
		/// test never reach another.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "cbmodel-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Every model Start made, so Dispose can stop each one even when its test fails part way.
		/// </summary>
		private readonly List<MainModel> models = new List<MainModel>();
		/// <summary>
		/// Keys of places made during the test; Dispose removes each subtree and its delete flags
		/// from the shared server.
		/// </summary>
		private readonly List<string> placeKeys = new List<string>();
		private readonly SharedDictionary other;
		/// <summary>
		/// The in-process server's port by default; the reconnect test points it at a server of its
		/// own before calling Start.
		/// </summary>
		private int port = TestSupport.Port;

		public CbModelTests()
		{
			// The files go in before the directory switch, and the model reads CB.ini,
			// questions.txt and items relative to the working directory.
			Directory.CreateDirectory(Path.Combine(dir, "items"));
			File.WriteAllText(Path.Combine(dir, "questions.txt"), Questions);
			Environment.CurrentDirectory = dir;
			// Clears the private static factory field through reflection, so the next model to
			// make an item binds a new factory instead of one left bound to an earlier test's
			// model.
			typeof(ItemFactory).GetField("factory", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			other = TestSupport.Connect();
		}

		public void Dispose()
		{
			// Stop runs on the UI thread, and only for a model that has an Owner.
			foreach (MainModel model in models)
				TestSupport.OnUi(delegate { if (model.Owner != null) model.Stop(); });
			foreach (string key in placeKeys)
			{
				// The trailing * removes the place key together with every key beneath it, and the
				// second call removes any delete flags under the place.
				other.Remove(key + "*");
				other.Remove("/delete_item/" + key + "*");
			}
			other.Close();
			// The directory is restored before deletion because the test folder is still the
			// current directory until this line.
			Environment.CurrentDirectory = oldDir;
			Directory.Delete(dir, true);
		}

		private static string Unique(string name)
		{
			return name + Guid.NewGuid().ToString("N").Substring(0, 8) + "@model.test";
		}

		private static string UserKey(string email)
		{
			// An email e becomes "/users/`e`"; the tests append "/online" to this key for
			// presence.
			return "/users/`" + email + "`";
		}

		private MainModel Start(string email, params string[] settings)
		{
			// Each setting is one key=value line; MainModel reads CB.ini when it is constructed,
			// so the file must be written first.
			File.WriteAllText("CB.ini", string.Join("\n", settings) + "\n");
			bool started = false;
			MainModel model = TestSupport.OnUi(delegate
			{
				MainModel m = new MainModel();
				// Setting this makes the model raise its events on the UI thread, where the tests'
				// handlers expect them.
				m.SynchronizingObject = TestSupport.Ui;
				// Subscribed before Start, so a quick login cannot raise Started before the flag
				// is watching.
				m.Started += delegate { started = true; };
				m.Start(email.Substring(0, 3), email, "127.0.0.1", port.ToString());
				return m;
			});
			// Recorded before the wait, so Dispose stops the model even if it never reports
			// Started.
			models.Add(model);
			TestSupport.WaitFor(() => started, "the model started");
			return model;
		}

		private Place CreatePlace(MainModel model)
		{
			// A random name lets the handler pick out this place among any others the model
			// announces.
			string name = "Place " + Guid.NewGuid().ToString("N").Substring(0, 8);
			Place place = null;
			TestSupport.OnUi(delegate
			{
				model.PlaceAdded += delegate(object s, PlaceEventArgs e) { if (e.Place.Name == name) place = e.Place; };
				model.CreatePlace(name);
			});
			TestSupport.WaitFor(() => place != null, "the place arrived");
			// The key is recorded only after the place arrives, since it comes from the Place the
			// event carries.
			placeKeys.Add(place.Key);
			return place;
		}

		private Place Join(MainModel model, Place listed)
		{
			Place joined = null;
			TestSupport.OnUi(delegate
			{
				// Returns the Place object carried by SubscribedPlace, matched by key; later tests
				// use this instance rather than the listed one.
				model.Owner.SubscribedPlace += delegate(object s, PlaceEventArgs e) { if (e.Place.Key == listed.Key) joined = e.Place; };
				model.Owner.SubscribePlace(listed);
			});
			TestSupport.WaitFor(() => joined != null, "the place was joined");
			return joined;
		}

		private static Item AddItem(Place place, string type)
		{
			Item item = null;
			TestSupport.OnUi(delegate
			{
				// Catches the first item of the requested type, so a place that already holds one
				// of that type could return it instead.
				place.ItemAdded += delegate(object s, ItemEventArgs e) { if (e.Item.Type == type) item = e.Item; };
				place.CreateItem(type);
			});
			TestSupport.WaitFor(() => item != null, "the " + type + " item arrived");
			return item;
		}

		/// <summary>
		/// An invitation to the place as the invite form writes it; returns its key.
		/// </summary>
		private string Invite(Place place, string inviter, string invitee)
		{
			// Written straight into the server through other, bypassing the model, with the same
			// map shape the invite form produces.
			Map invitation = new Map();
			invitation["type"] = "invitation";
			invitation["owner"] = invitation["inviter"] = inviter;
			invitation["place"] = place.Key;
			invitation["invitee"] = invitee;
			// A new GUID per call gives two invitations to one place distinct keys, which the
			// double-invitation test relies on.
			string key = place.Key + "/invited/" + Guid.NewGuid();
			other[key] = invitation;
			return key;
		}

		private object[] DataLog(MainModel model, Place place)
		{
			// The place's datalogid is a string prefix; joined with the owner's key and
			// "/datalogs" it names the vector of logged questions. For example, prefix D and owner
			// /users/`x` give D/users/`x`/datalogs.
			string datalog = other[place.Key + "/datalogid"] as string;
			SharedDictionary.Vector v = other[datalog + model.Owner.Key + "/datalogs"] as SharedDictionary.Vector;
			// A missing vector gives an empty array rather than an error, so callers can poll
			// until the length grows.
			object[] questions = new object[v == null ? 0 : v.Count];
			for (int i = 0; i < questions.Length; i++)
				questions[i] = ((Map)v[i])["datalog"];
			return questions;
		}

		[Fact]
		public void Start_LogsInPublishesSettingsAndIsSeenOnline()
		{
			// Cleared first, so the wait below can only pass once this model publishes its own
			// settings.
			other.Remove("/inicb");
			string email = Unique("ann");
			MainModel model = Start(email, "displayAwareness=True", "loggingInSD=True");

			TestSupport.WaitFor(() => other.Contains(UserKey(email) + "/online") && other.Contains("/inicb"), "others see the user and the settings");
			// The user key's value is the display name, here the first three letters of the email.
			Assert.Equal("ann", other[UserKey(email)]);
			Assert.Equal("Online", TestSupport.OnUi(() => model.Owner.Status));
			Map settings = (Map)other["/inicb"];
			// The two keys set in CB.ini read "True"; displayAlertButton and questionsbyEvent are
			// absent from the file and come out as "False".
			Assert.Equal(new object[] { "True", "False", "False", "True" },
				new[] { "displayAwareness", "displayAlertButton", "questionsbyEvent", "loggingInSD" }.Select(k => settings[k]).ToArray());
		}

		[Fact]
		public void Start_AgainAfterStopRetriesAnUnexpectedDrop()
		{
			// A server of the test's own, which it can drop.
			SdServer.Server server = new SdServer.Server(0);
			// This server's Port, read after Start, replaces the shared port so Start connects
			// here and the test can drop the connection.
			server.Start();
			port = server.Port;
			string email = Unique("lee");
			MainModel model = Start(email);
			try
			{
				// Counted only after the first login, so the manual restart brings it to 1 and the
				// automatic reconnect to 2.
				int starts = 0;
				bool stopped = false;
				TestSupport.OnUi(delegate
				{
					model.Started += delegate { starts++; };
					model.Stopped += delegate { stopped = true; };
					model.Stop();
				});
				TestSupport.WaitFor(() => stopped, "the model stopped");
				TestSupport.OnUi(delegate { model.Start("lee", email, "127.0.0.1", port.ToString()); });
				TestSupport.WaitFor(() => starts == 1, "the model started again");

				// The connection drops, and the server is back on its port before the retry.
				server.Stop();
				// A new server on the same port is needed for the model's retry to succeed.
				server = new SdServer.Server(port);
				server.Start();
				// A longer timeout, since the reconnect waits for the model's retry.
				TestSupport.WaitFor(() => starts == 2, "the model reconnected", 10000);
			}
			finally
			{
				// The model stops before the server, so its last messages have somewhere to go.
				TestSupport.OnUi(delegate { model.Stop(); });
				server.Stop();
			}
		}

		[Fact]
		public void CreatePlace_ArrivesWithColourAndChatAndPeopleAreTracked()
		{
			MainModel model = Start(Unique("bea"));
			string bob = UserKey(Unique("bob"));
			// Bob exists and is online before the model's place appears, so the model must pick
			// him up from the keys already present.
			other[bob] = "Bob";
			other[bob + "/online"] = "online";
			Place place = CreatePlace(model);

			TestSupport.WaitFor(() => other[place.Key] as string == place.Name, "others see the place");
			Assert.NotNull(TestSupport.OnUi(() => place.Colour));
			Assert.Equal(new[] { "Chat" }, TestSupport.OnUi(() => place.Items.Cast<Item>().Select(i => i.Type).ToArray()));
			// The stored "online" comes back as the Person status "Online".
			TestSupport.WaitFor(() => model.GetPerson(bob) != null && model.GetPerson(bob).Status == "Online", "Bob is tracked");

			Person tracked = model.GetPerson(bob);
			bool renamed = false;
			TestSupport.OnUi(delegate { tracked.NameChanged += delegate { renamed = true; }; });
			other[bob] = "Bobby";
			TestSupport.WaitFor(() => renamed && tracked.DisplayName == "Bobby", "Bob's new name is told");
			// Equal as == has it: a key that differs only in case is Bob, Bob's key itself is no person.
			Person upper = new Person(other, model, bob.ToUpper());
			Assert.True(tracked.Equals(upper) && tracked.GetHashCode() == upper.GetHashCode());
			// Person, Owner and Place never equal their own key strings.
			Assert.False(tracked.Equals(bob) || model.Owner.Equals(model.Owner.Key) || place.Equals(place.Key));
		}

		[Fact]
		public void Join_MakesAMemberWithAPresenceItemFocusAndLeave()
		{
			MainModel model = Start(Unique("cat"));
			Place joined = Join(model, CreatePlace(model));
			// As the window does on SubscribedPlace; the item's changes reach Item.ItemChanged.
			int changes = 0;
			Item presence = null;
			TestSupport.OnUi(delegate
			{
				joined.ItemAdded += delegate(object s, ItemEventArgs e)
				{
					if (e.Item.Type != "Presence") return;
					presence = e.Item;
					presence.ItemChanged += delegate { changes++; };
				};
				joined.CreateItem("Presence");
			});
			TestSupport.WaitFor(() => presence != null && changes > 0, "the presence item arrived and changed");
			// Master is true because the item belongs to the user who created it.
			Assert.True(presence.Master);
			Assert.True(TestSupport.OnUi(() => presence.Owner == (Person)model.Owner && model.Owner.IsSubscribed(joined)));
			TestSupport.WaitFor(() => joined.People.Cast<Person>().Any(p => p == (Person)model.Owner), "the user is among the place's people");

			bool focusChanged = false;
			// The handler is attached before Focus is set, in the same UI call, so the change
			// cannot be missed.
			TestSupport.OnUi(delegate { joined.FocusChanged += delegate { focusChanged = true; }; joined.Focus = 40; });
			TestSupport.WaitFor(() => focusChanged && joined.Focus == 40, "the place's focus changed");

			bool left = false;
			TestSupport.OnUi(delegate
			{
				model.Owner.UnsubscribedPlace += delegate(object s, PlaceEventArgs e) { left |= e.Place.Key == joined.Key; };
				model.Owner.UnsubscribePlace(joined);
			});
			// Leaving the place must also remove the user's presence item from the server.
			TestSupport.WaitFor(() => left && !other.Contains(presence.Key), "the user left and the presence item went");
		}

		[Fact]
		public void Delete_RemovesAnItemOfAnUnknownTypeEverywhere()
		{
			// A native library in the items folder is no plug-in and is passed over.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libuser32.so"), Path.Combine(dir, "items", "user32.dll"));
			MainModel model = Start(Unique("dan"));
			Place joined = Join(model, CreatePlace(model));
			Item note = AddItem(joined, "Note");
			// With no plug-in for Note, the tile falls back to the "Unknown Item Type" text, and
			// the transient view names the type.
			Assert.Equal("Unknown Item Type", TestSupport.OnUi(() => note.GetTile(50).Text));
			Assert.Contains("Type: Note", TestSupport.OnUi(() => note.GetTransientFocus(new Size(100, 60)).Text));

			bool removed = false;
			TestSupport.OnUi(delegate
			{
				joined.ItemRemoved += delegate(object s, ItemEventArgs e) { removed |= e.Item == note; };
				note.Delete();
			});
			// Deletion is done only when the item's subtree and its /delete_item flag have both
			// left the server.
			TestSupport.WaitFor(() => removed && !other.Contains(note.Key + "*") && !other.Contains("/delete_item/" + note.Key),
				"the item and its delete flag are gone");
		}

		[Fact]
		public void Invitation_RaisesInvitedPlaceAcceptJoinsAndDeclineDoesNot()
		{
			string ivy = UserKey(Unique("ivy"));
			other[ivy] = "Ivy";
			MainModel model = Start(Unique("eve"));
			Place[] places = { CreatePlace(model), CreatePlace(model) };
			List<string> invited = new List<string>(), uninvited = new List<string>(), joined = new List<string>();
			TestSupport.OnUi(delegate
			{
				model.Owner.InvitedPlace += delegate(object s, PlaceEventArgs e) { invited.Add(e.Place.Key); };
				model.Owner.UninvitedPlace += delegate(object s, PlaceEventArgs e) { uninvited.Add(e.Place.Key); };
				model.Owner.SubscribedPlace += delegate(object s, PlaceEventArgs e) { joined.Add(e.Place.Key); };
			});

			// Ivy, a member of both places, invites the user through the invite form twice: the
			// second time it lists only the place the user is not yet invited to.
			foreach (Place p in places)
				other[p.Key + "/member/" + Guid.NewGuid()] = ivy;
			TestSupport.OnUi(delegate
			{
				for (int round = 0; round < 2; round++)
				{
					PresenceItem.InviteForm invite = new PresenceItem.InviteForm(other, places[0].Key, model.Owner.Key, ivy);
					invite.Show();
					((ListBox)invite.Controls["placeListBox"]).SelectedIndex = 0;
					((Button)invite.Controls["okBtn"]).PerformClick();
				}
			});
			TestSupport.WaitFor(() => places.All(p => invited.Contains(p.Key)), "both invitations arrived");

			Form window = TestSupport.OnUi(delegate
			{
				Form f = new Form();
				// Each invitation draws as a tile of height 60; the second is moved to y=70 so the
				// two do not overlap.
				f.Controls.Add(model.Owner.Invitation(places[0]).GetTile(60));
				f.Controls.Add(model.Owner.Invitation(places[1]).GetTile(60));
				f.Controls[1].Top = 70;
				f.Show();
				return f;
			});
			Assert.Equal("invitation", TestSupport.OnUi(() => model.Owner.Invitation(places[0]).Type));
			// The tile's label combines the inviter's display name with the place name.
			Assert.Equal("Ivy invites you to " + places[0].Name, TestSupport.OnUi(() => window.Controls[0].Controls["inviteLbl"].Text));

			TestSupport.OnUi(delegate
			{
				((Button)window.Controls[0].Controls["acceptBtn"]).PerformClick();
				((Button)window.Controls[1].Controls["declineBtn"]).PerformClick();
			});
			TestSupport.WaitFor(() => places.All(p => uninvited.Contains(p.Key)) && joined.Contains(places[0].Key), "accepted and declined");
			// "/invited/?" matches keys one level below the place's invited key, so no invitation
			// is left on either place.
			Assert.False(other.Contains(places[0].Key + "/invited/?") || other.Contains(places[1].Key + "/invited/?"));
			// The declined place must not be joined, and the accepted place must no longer count
			// as invited.
			Assert.False(TestSupport.OnUi(() => joined.Contains(places[1].Key) || model.Owner.IsInvited(places[0])));
			TestSupport.OnUi(delegate { window.Close(); });
		}

		[Fact]
		public void Invitation_ASecondInvitationToTheSamePlaceArrivesToo()
		{
			MainModel model = Start(Unique("kim"));
			Place place = CreatePlace(model);
			int invited = 0;
			// Only invitations to this place are counted, so two must arrive even though both name
			// the same place.
			TestSupport.OnUi(delegate { model.Owner.InvitedPlace += delegate(object s, PlaceEventArgs e) { invited += e.Place.Key == place.Key ? 1 : 0; }; });
			// Two people invite the user to the place at the same time.
			string[] keys = new string[2];
			for (int i = 0; i < keys.Length; i++)
			{
				string inviter = UserKey(Unique("ivy"));
				other[inviter] = "Ivy";
				keys[i] = Invite(place, inviter, model.Owner.Key);
			}
			TestSupport.WaitFor(() => invited == 2, "both invitations arrived");
			// With two invitations to one place, the model keeps the later one, keys[1].
			Assert.Equal(keys[1], TestSupport.OnUi(() => model.Owner.Invitation(place).Key));
		}

		[Fact]
		public void EventQuestion_ALoggedSeparateWindowPutsAQuestionIntoTheDataLog()
		{
			// A 200 ms gap between event questions keeps the test short.
			MainModel model = Start(Unique("fay"), "questionsbyEvent=True", "_LAPSE_BTW_EVENT_QUESTION=200");
			Place joined = Join(model, CreatePlace(model));
			Item datalog = TestSupport.OnUi(() => joined.Items.Cast<Item>().Single(i => i.Type == "DataLog"));

			// Opening the DataLog in a separate window is the event that asks the question and
			// logs the window opening.
			TestSupport.OnUi(delegate { datalog.logDisplaySeparate(); });
			TestSupport.WaitFor(() => DataLog(model, joined).Length > 0, "a question arrived");
			Assert.Equal(new object[] { "What are you seeking in the bigger screen of DataLog?" }, DataLog(model, joined));
			Map logged = (Map)other[joined.Key + model.Owner.Key + "/separate_events"];
			// The separate_events record carries "open" as the string "true", the item type and
			// the item key.
			Assert.Equal(new object[] { "true", "DataLog", datalog.Key }, new[] { logged["open"], logged["type"], logged["id"] });
		}

		[Theory]
		[InlineData(true, "Why have you closed a Note item?")]
		[InlineData(false, "Why have you removed information you have posted earlier?")]
		public void EventQuestion_ClosingOwnItemIsWordedByDirectQuestion(bool direct, string question)
		{
			// The directQuestion flag chooses between the two wordings the InlineData pairs with
			// it.
			MainModel model = Start(Unique("gus"), "questionsbyEvent=True", "directQuestion=" + direct, "_LAPSE_BTW_EVENT_QUESTION=200");
			Place joined = Join(model, CreatePlace(model));
			Item note = AddItem(joined, "Note");

			// As the window's tile frame does when the user closes the tile.
			TestSupport.OnUi(delegate { note.logCloseTile(note.Master, note.Owner.Key); });
			TestSupport.WaitFor(() => DataLog(model, joined).Length > 0, "a question arrived");
			Assert.Equal(new object[] { question }, DataLog(model, joined));
		}

		[Fact]
		public void TimedQuestions_WriteTheLinesOfQuestionsTxtInTurn()
		{
			// Questions come every 200 ms, so three arrive within about 600 ms.
			MainModel model = Start(Unique("hal"), "questionsbyTime=True", "_LAPSE_BTW_QUESTIONS=200");
			Place joined = Join(model, CreatePlace(model));
			TestSupport.WaitFor(() => DataLog(model, joined).Length >= 3, "three questions arrived");
			Assert.Equal(new object[] { "First question?", "Second question?", "First question?" }, DataLog(model, joined).Take(3).ToArray());
		}

		[Fact]
		public void TimedQuestions_NoneFromAFileWithoutQuestions()
		{
			// Overwrites the constructor's file with one that has no '=' line at all.
			File.WriteAllText("questions.txt", "not a question\n");
			MainModel model = Start(Unique("max"), "questionsbyTime=True", "_LAPSE_BTW_QUESTIONS=200");
			Place joined = Join(model, CreatePlace(model));
			// The lapse passes thrice with nothing asked, and the place goes on working.
			System.Threading.Thread.Sleep(600);
			Assert.Empty(DataLog(model, joined));
			// Adding an item still completes, which shows the place goes on working after the
			// question timer found nothing to ask.
			AddItem(joined, "Note");
		}

		[Fact]
		public void TimedQuestions_AfterLeavingAndRejoiningComeFromTheRejoinedPlaceAlone()
		{
			MainModel model = Start(Unique("ida"), "questionsbyTime=True", "_LAPSE_BTW_QUESTIONS=200");
			Place listed = CreatePlace(model);
			Place joined = Join(model, listed);
			TestSupport.WaitFor(() => DataLog(model, listed).Length > 0, "a question arrived");
			bool left = false;
			TestSupport.OnUi(delegate
			{
				model.Owner.UnsubscribedPlace += delegate(object s, PlaceEventArgs e) { left |= e.Place.Key == listed.Key; };
				model.Owner.UnsubscribePlace(joined);
			});
			TestSupport.WaitFor(() => left, "the user left");
			Join(model, listed);
			int asked = DataLog(model, listed).Length;
			// Six questions give enough pairs to show the two lines alternating instead of
			// arriving twice in a row.
			TestSupport.WaitFor(() => DataLog(model, listed).Length >= asked + 6, "six more questions arrived");
			// One place asks, so the two questions alternate.
			object[] after = DataLog(model, listed).Skip(asked).ToArray();
			for (int i = 1; i < after.Length; i++)
				Assert.NotEqual(after[i - 1], after[i]);
		}

		[Fact]
		public void TimedQuestions_StopForAPlaceWhoseInvitationIsDeclined()
		{
			string ivy = UserKey(Unique("ivy"));
			other[ivy] = "Ivy";
			MainModel model = Start(Unique("jon"), "questionsbyTime=True", "_LAPSE_BTW_QUESTIONS=200");
			Place place = CreatePlace(model);
			bool uninvited = false;
			TestSupport.OnUi(delegate { model.Owner.UninvitedPlace += delegate(object s, PlaceEventArgs e) { uninvited |= e.Place.Key == place.Key; }; });
			string key = Invite(place, ivy, model.Owner.Key);
			TestSupport.WaitFor(() => DataLog(model, place).Length > 0, "the invited place asks");

			// As the invitation's Decline does.
			other.Remove(key);
			TestSupport.WaitFor(() => uninvited, "the invitation ended");
			// Waits two lapses, so a question already on its way when the invitation ended can
			// land before the count is taken.
			System.Threading.Thread.Sleep(400);
			int asked = DataLog(model, place).Length;
			// Five more lapses pass, and the count must not grow in that time.
			System.Threading.Thread.Sleep(1000);
			Assert.Equal(asked, DataLog(model, place).Length);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Stop_DeletesTheUsersItemsInTheModelsPlacesAndGoesOffline(bool itemsPermanent)
		{
			// Items of an earlier session of the user, in a place the model finds at start.
			string email = Unique("ida");
			// A place the model does not create, written directly, as one left over from an
			// earlier session.
			string place = "/places/" + Guid.NewGuid();
			// Recorded so Dispose removes it.
			placeKeys.Add(place);
			Map colour = new Map();
			colour["red"] = 10; colour["green"] = 20; colour["blue"] = 30;
			other[place + "/colour"] = colour;
			Dictionary<string, string> items = new Dictionary<string, string>();
			foreach (string type in new[] { "Note", "Sticky", "Chat" })
			{
				Map map = new Map();
				map["type"] = type;
				// The Chat item is owned by the place itself; Note and Sticky are owned by the
				// user.
				map["owner"] = type == "Chat" ? place : UserKey(email);
				map["place"] = place;
				items[type] = place + "/items/" + Guid.NewGuid();
				other[items[type]] = map;
			}
			other[place] = "Old place";
			MainModel model = Start(email, "itemsPermanent=" + itemsPermanent);
			// The model must find both the old place and the user before the test joins the place.
			TestSupport.WaitFor(() => model.GetPlace(place) != null && model.GetPerson(UserKey(email)) != null, "the place and the user are known");
			// And an item the user adds in this session, in the place joined.
			TestSupport.OnUi(delegate { model.Owner.SubscribePlace(model.GetPlace(place)); });
			TestSupport.WaitFor(() => model.Owner.IsSubscribed(model.GetPlace(place)), "the place is joined");
			TestSupport.OnUi(delegate { model.GetPlace(place).CreateItem("Note"); });
			Func<Item> added = () => model.GetPlace(place).Items.Cast<Item>().FirstOrDefault(i => !items.ContainsValue(i.Key));
			TestSupport.WaitFor(() => added() != null, "the added item arrives");
			string addedKey = TestSupport.OnUi(() => added().Key);

			bool stopped = false;
			TestSupport.OnUi(delegate { model.Stopped += delegate { stopped = true; }; model.Stop(); });
			TestSupport.WaitFor(() => stopped && !other.Contains(UserKey(email) + "/online"), "the user went offline");
			// The order is Note, Sticky, Chat, then the added Note. Both of the user's Notes are
			// always flagged for deletion; the Sticky is flagged only when itemsPermanent is
			// false; the place-owned Chat is never flagged.
			Assert.Equal(new[] { true, !itemsPermanent, false, true },
				new[] { "Note", "Sticky", "Chat" }.Select(t => other.Contains("/delete_item/" + items[t])).Concat(new[] { other.Contains("/delete_item/" + addedKey) }).ToArray());
		}

		[Fact]
		public void Settings_SkipLinesWithoutEqualsTakeDefaultsForMissingKeysAndAreRequired()
		{
			// The first line has no '=' and is skipped; the second is expected to still read
			// directQuestion as true; the third turns itemsPermanent on.
			File.WriteAllText("CB.ini", "a line without a value\ndirectQuestion=True=ignored\nitemsPermanent=True\n");
			MainModel model = new MainModel();
			// Missing keys take their defaults: off for the flags, 3600000 ms between timed
			// questions and 60000 ms between event questions.
			Assert.Equal(new object[] { true, true, false, false, false, 3600000, 60000 },
				new object[] { model.isDirectQuestions, model.isItemsPermanent, model.isTimeQuestions, model.isEventQuestions, model.isLogSD, model.getLapseBtwQuestions, model.getLapseBtwEventQuestion });

			// The shipped CB.ini holds every key at the code's defaults.
			Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(dir, "shipped")).FullName;
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CB.ini"), "CB.ini");
			model = new MainModel();
			Assert.Equal(new object[] { false, false, false, false, false, false, 3600000, 60000 },
				new object[] { model.isDirectQuestions, model.isItemsPermanent, model.isTimeQuestions, model.isEventQuestions, model.isLogSD, model.isDisplayAwareness, model.getLapseBtwQuestions, model.getLapseBtwEventQuestion });
			// Exactly nine lines have '=' after their first character, one per key.
			Assert.Equal(9, File.ReadAllLines("CB.ini").Count(l => l.IndexOf('=') > 0));

			Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(dir, "none")).FullName;
			// Without a CB.ini in the working directory, the constructor throws.
			Assert.Throws<FileNotFoundException>(() => new MainModel());
		}
	}
}
