using System;

using GroupLab.Networking;

namespace CbModel {
	/// <summary>
	/// Summary description for Person.
	/// </summary>
	public class Person {
		protected		SharedDictionary		sd;
		protected		MainModel				mainModel;

		private		string			key;
		private		string			email;
		private		Item			presenceItem;

		// Shared Dictionary stuff
		private		Subscription	nameChange;
		private		Subscription	statusChange;
		private		Subscription	ownerContact;
		private		Subscription	presence;

		/// <summary>
		/// Indicates a change of nickname.
		/// </summary>
		public event EventHandler NameChanged;

		/// <summary>
		/// Indicates a change of active status.
		/// </summary>
		public event PersonEventHandler StatusChanged;

		/// <summary>
		/// Indicates a change of presence.
		/// </summary>
		public event PersonEventHandler PresenceChanged;

		// Indicates that a connection to the SharedDictionary item has been made
		protected		bool nameChangeActive;
		// Indicates that a connection to the online status has been made
		protected		bool statusChangeActive;
		// Indicates that a connection to the contact's set of people has been made and
			// owner is a member of that set
		protected		bool ownerContactActive;
		// Indicates that a connection to the presence item has been made
		protected		bool presenceActive;

		/// <summary>
		/// Fired when a person is fully set up.
		/// </summary>
		public event PersonEventHandler Activated;

		/// <summary>
		/// Constructor for creating a person when the email and nickname are available
		/// </summary>
		/// <param name="sd"></param>
		/// <param name="mainModel"></param>
		/// <param name="email"></param>
		/// <param name="displayName"></param>
		public	Person(SharedDictionary sd, MainModel mainModel, string email, string displayName) {
			// Keys look like "/users/`email`"; the key-only constructor depends on this exact
			// shape.
			key = "/users/`" + email + "`";
			// Writing the display name announces the user to all subscribers on "/users/?".
			sd[key] = displayName;
			this.sd = sd;
			this.mainModel = mainModel;
			
			this.key = key;
			this.email = email;
			
			InitPerson();
		}

		/// <summary>
		/// Constructor for creating a person when the SD key is available
		/// </summary>
		/// <param name="sd"></param>
		/// <param name="mainModel"></param>
		/// <param name="key"></param>
		public Person(SharedDictionary sd, MainModel mainModel, string key) {
			this.sd = sd;
			this.mainModel = mainModel;
			this.key = key;
			// Strip the "/users/`" prefix and the closing quote from the key
			this.email = this.key.Substring(8, this.key.Length - 9);
			InitPerson();
		}

		protected virtual void InitPerson() {
			nameChangeActive = false;
			statusChangeActive = false;
			ownerContactActive = false;
			presenceActive = false;
		}

		public static bool operator != (Person a, Person b) {
			if (Object.ReferenceEquals(a, null)) {
				if (Object.ReferenceEquals(b, null)) {
					return false; // both are null
				} else {
					return true; // a is null but b is not
				}
			} else {
				if (Object.ReferenceEquals(b, null)) {
					return true; // a is not null but b is
				} else {
					// Key comparison ignores case, so an email typed with different case counts as
					// the same person.
					return 0 != string.Compare(a.Key, b.Key, true);
				}
			}
		}

		public static bool operator == (Person a, Person b) {
			if (Object.ReferenceEquals(a, null)) {
				if (Object.ReferenceEquals(b, null)) {
					return true;
				} else {
					return false;
				}
			} else {
				if (Object.ReferenceEquals(b, null)) {
					return false;
				} else {
					return 0 == string.Compare(a.Key, b.Key, true);
				}
			}
		}

		public override bool Equals(object obj) {
			if (Object.ReferenceEquals(null, obj)) {
				return false;
			} else {
				// Equal as == has it: another person whose key differs at most in letter case.
				return this == obj as Person;
			}
		}

		public override int GetHashCode() {
			return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Key);
		}

		/// <summary>
		/// Allows this person instance to subscribe all of its remote setter
		/// and getter methods.
		/// </summary>
		public virtual void Activate() {
			nameChange = new Subscription();
			nameChange.BeginInit();
			nameChange.SubscriptionChanged += new SubscriptionChangedEventHandler(nameChange_SubscriptionChanged);
			nameChange.Notified += new SubscriptionEventHandler(nameChange_Notified);
			nameChange.Pattern = key;
			nameChange.Enabled = true;
			nameChange.Dictionary = sd;
			nameChange.EndInit();

			statusChange = new Subscription();
			statusChange.BeginInit();
			statusChange.SubscriptionChanged += new SubscriptionChangedEventHandler(statusChange_SubscriptionChanged);
			statusChange.Notified += new SubscriptionEventHandler(statusChange_Notified);
			statusChange.Pattern = key + "/online";
			statusChange.Enabled = true;
			statusChange.Dictionary = sd;
			statusChange.EndInit();

			// Contact and presence tracking is set up only in contacts mode; otherwise presence
			// stays null.
			if (mainModel.ContactsMode) {
				ownerContact = new Subscription();
				ownerContact.BeginInit();
				ownerContact.SubscriptionChanged += new SubscriptionChangedEventHandler(ownerContact_SubscriptionChanged);
				ownerContact.Notified += new SubscriptionEventHandler(ownerContact_Notified);
				// The pattern is the two keys joined with nothing between them, for example
				// "/users/`a`/users/`b`".
				ownerContact.Pattern = key + mainModel.Owner.Key;
				ownerContact.Enabled = true;
				ownerContact.Dictionary = sd;
				ownerContact.EndInit();

				InitPresence();
			}
		}

		/// <summary>
		/// Removes all the subscriptions made in the Activate method.
		/// </summary>
		public virtual void DeActivate() {
			nameChangeActive = false;
			statusChangeActive = false;
			nameChange.Enabled = false;
			statusChange.Enabled = false;
			// The contact and presence subscriptions exist only in contacts mode.
			if (mainModel.ContactsMode) {
				ownerContactActive = false;
				presenceActive = false;
				ownerContact.Enabled = false;
				presence.Enabled = false;
			}
		}

		/// <summary>
		/// Indicates if this instance has been fully activated.
		/// </summary>
		public virtual bool Active {
			get { 
				return nameChangeActive && statusChangeActive;
			}
		}

		/// <summary>
		/// The nickname of the person, throws if the connections have not been established.
		/// </summary>
		public string DisplayName {
			get { 
				// Throws until both the name and the status subscriptions have reported; ToString
				// throws the same way.
				if (Active) {
					if (sd != null) {
						if (sd.Contains(Key)) {
							return (string) sd[key];
						}
					}
					return string.Empty;
				} else {
					throw new Exception("Person not active yet.");
				}
			}
		}

		/// <summary>
		/// The key to the SharedDictionary for this person.
		/// </summary>
		public string Key {
			get { 
				return key;
			}
		}

		public override string ToString() {
			return DisplayName;
		}

		protected virtual void OnNameChanged(EventArgs e) {
			if ( NameChanged != null ) { 
				NameChanged(this, e); 
			}
		}

		protected virtual void OnActivated(PersonEventArgs e) {
			if ( Activated != null ) {
				Activated(this, e);
			}
		}

		protected virtual void OnStatusChanged(PersonEventArgs e) {
			if ( StatusChanged != null ) {
				StatusChanged(this, e);
			}
		}

		protected virtual void OnPresenceChanged(PersonEventArgs e) {
			if ( PresenceChanged != null ) {
				PresenceChanged(this, e);
			}
		}

		private void nameChange_Notified(object sender, SubscriptionEventArgs e) {
			OnNameChanged(new EventArgs());
		}

		/// <summary>
		/// Raises Activated every time the condition holds after a flag changes, so it can fire
		/// more than once.
		/// </summary>
		protected virtual void CheckActive() {
			bool active = false;

			if (nameChangeActive && statusChangeActive) {
				// Outside contacts mode, presence is not needed to count as active.
				if (presenceActive || (! mainModel.ContactsMode)) {
					active = true;
				}
			}

			if (active) {
				OnActivated(new PersonEventArgs(this));
			}
		}

		private void nameChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e) {
			// Just determine this, throw away the warnings
			if (! nameChangeActive) {
				// Only the first change counts; later changes neither set the flag again nor fire
				// Activated.
				nameChangeActive = true;
				CheckActive();
			}
		}

		private void statusChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e) {
			// Just determine this, throw away the warnings
			if (! statusChangeActive) {
				statusChangeActive = true;
				CheckActive();
			}
		}

		private void statusChange_Notified(object sender, SubscriptionEventArgs e) {
			if (SubscriptionNotification.Added == e.Reason || SubscriptionNotification.Removed == e.Reason) {
				OnStatusChanged(new PersonEventArgs(this));
			}
		}

		private void ownerContact_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e) {
			if (! ownerContactActive) { 
				ownerContactActive = true;
			}
		}

		private void ownerContact_Notified(object sender, SubscriptionEventArgs e) {
			if (SubscriptionNotification.Added == e.Reason || SubscriptionNotification.Modified == e.Reason) {
				// The pattern is switched to the contact-specific presence key, and presence stays
				// inactive until the new subscription reports.
				presenceActive = false;
				presence.Pattern = (string) e.Value;
			} else {
				if (SubscriptionNotification.Removed == e.Reason) {
					presenceActive = false;
					presence.Pattern = key + "/default_presence";
				}
			}
		}

		private void InitPresence() {
			presence = new Subscription();
			presence.BeginInit();
			presence.Pattern = key + "/default_presence";
			presence.Dictionary = sd;
			presence.SubscriptionChanged += new SubscriptionChangedEventHandler(presence_SubscriptionChanged);
			presence.Notified += new SubscriptionEventHandler(presence_Notified);
			presence.Enabled = true;
			presence.EndInit();
		}

		private void presence_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e) {
			// Activation needs an added or modified reason; any other reason leaves presence
			// inactive.
			if ((SubscriptionNotification.Added == e.Reason) || (SubscriptionNotification.Modified == e.Reason)) {
				presenceActive = true;
				CheckActive();
			}
		}

		private void presence_Notified(object sender, SubscriptionEventArgs e) {
			OnPresenceChanged(new PersonEventArgs(this));
		}

		public Item GetPresenceForOwner() {
			if (presenceActive) {
				// Uses the current pattern, which may be a contact-specific key rather than the
				// default.
				presenceItem = new Item(sd, mainModel, presence.Pattern);
			} else {
				presenceItem = new Item(sd, mainModel, key + "/default_presence");
			}
			
			return presenceItem;
		}

		public string Status {
			get {
				// Online depends only on whether the key exists; its value is never read.
				if (sd.Contains(key + "/online")) {
					return "Online";
				} else {
					return "Offline";
				}
			}
		}
	}
}
