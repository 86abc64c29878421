/*
 * Keeps one named contact list for the local owner in the shared dictionary, where membership is
 * an entry under the owner's key whose value is this list's key. Activate subscribes to those
 * entries. Each notification builds or reuses a Person, keeps the contacts table in step, and
 * raises added or removed events, then logged-in or logged-out. The list's own entry must already
 * exist as a Map before construction, because the Presence item and Name both read it.
 */
using System;
using System.Collections;
using GroupLab.Networking;

namespace CbModel
{
	public class ContactList
	{
		SharedDictionary sd;
		private GroupLab.Networking.Subscription contactSub;
		MainModel mainModel;
		Owner owner;
		string key;
		/// <summary>
		/// Maps a contact key to the Person activated for it. Only contactSub_Notified adds to it
		/// or removes from it.
		/// </summary>
		private Hashtable contacts;

		public ContactList(SharedDictionary sd, MainModel mainModel, Owner owner, string key)
		{
			this.sd = sd;
			this.mainModel = mainModel;
			this.owner = owner;
			this.key = key;
			this.contacts = new Hashtable();
			// Item's constructor reads the "owner", "type" and "place" fields of this entry, so a
			// missing or non-Map entry makes construction fail here.
			this.presence = new Item(this.sd, this.mainModel, Key);
		}

		public string Key
		{
			get { return this.key; }
		}

		public string Name
		{
			get { return ((Map)sd[Key])["name"] as string; }
		}

		public void Delete()
		{
			// Removes only the list's own entry; the membership entries written by AddContact stay
			// in the dictionary.
			sd.Remove(Key);
		}

		public event ContactListEventHandler Activated;

		protected virtual void OnActivate(ContactListEventArgs e)
		{
			if ( Activated != null )
				Activated(this, e);
		}

		public event PersonEventHandler ContactAdded;

		protected virtual void OnContactAdded(PersonEventArgs e)
		{
			if ( ContactAdded != null )
				ContactAdded(this, e);
		}

		public event PersonEventHandler ContactRemoved;

		protected virtual void OnContactRemoved(PersonEventArgs e)
		{
			if ( ContactRemoved != null )
				ContactRemoved(this, e);
		}

		public event PersonEventHandler ContactLoggedIn;

		protected virtual void OnContactLoggedIn(PersonEventArgs e)
		{
			if ( ContactLoggedIn != null )
				ContactLoggedIn(this, e);
		}

		public event PersonEventHandler ContactLoggedOut;

		protected virtual void OnContactLoggedOut(PersonEventArgs e)
		{
			if ( ContactLoggedOut != null )
				ContactLoggedOut(this, e);
		}

		public void Activate()
		{
			contactSub = new Subscription();
			contactSub.BeginInit();
			contactSub.SubscriptionChanged +=
				new SubscriptionChangedEventHandler(contactSub_SubscriptionChanged);
			contactSub.Notified +=
				new SubscriptionEventHandler(contactSub_Notified);
			contactSub.Enabled = true;
			// Matches entries under the owner's users path whose value is this list's key, which
			// is the value AddContact writes.
			contactSub.Pattern = owner.Key+"/users/?|value is `"+key+"`";
			contactSub.Dictionary = sd;
			contactSub.EndInit();
		}

		Item presence;

		public Item Presence
		{
			get { return presence; }
		}

		public void AddContact(Person person)
		{
			// The path is owner key plus person key, with no list key in it. A person is therefore
			// in at most one of an owner's lists, and a later AddContact to another list
			// overwrites this value.
			sd[owner.Key+person.Key] = Key;
		}

		public void RemoveContact(Person person)
		{
			sd.Remove(owner.Key+person.Key);
		}

		private void contactSub_SubscriptionChanged(object sender,
			SubscriptionChangedEventArgs e)
		{
			if ( e.Reason != SubscriptionNotification.Removed )
			{
				OnActivate(new ContactListEventArgs(this));
			}
		}

		private void contactSub_Notified(object sender,
			SubscriptionEventArgs e)
		{
			int userKeyOffset = mainModel.Owner.Key.Length;
			// Strips the local owner's key prefix. For example, an 8-character owner key
			// "/users/a" and the path "/users/a/users/b" give "/users/b".
			string contactKey = e.Path.Substring(userKeyOffset);

			// A listed contact is the person activated when it was added; only a new one is made.
			Person p = contacts.Contains(contactKey) ? (Person)contacts[contactKey] : new Person(sd, mainModel, contactKey);
			PersonEventArgs args = new PersonEventArgs(p);

			if ( e.Reason == SubscriptionNotification.Added )
			{
				// The person is activated and its status changes are hooked before it is stored,
				// so later status changes of a listed contact reach contact_StatusChanged.
				p.Activate();
				p.StatusChanged += new PersonEventHandler(contact_StatusChanged);
				contacts.Add(contactKey, p);
				OnContactAdded(args);
			}
			else if ( SubscriptionNotification.Removed == e.Reason )
			{
				// The removed contact is no longer watched.
				p.StatusChanged -= new PersonEventHandler(contact_StatusChanged);
				p.DeActivate();
				contacts.Remove(contactKey);
				OnContactRemoved(args);
			}
			
			// Every notification, whatever its reason, ends with a logged-in or logged-out event
			// for the person's current status.
			contact_StatusChanged(sender, args);
		}

		public System.Collections.ICollection Contacts
		{
			get { return this.contacts.Values; }
		}

		public bool IsContact(Person p)
		{
			bool isContact = false;
			// Linear scan over the listed people, compared with Person's == operator.
			foreach ( Person person in this.contacts.Values )
			{
				if ( person == p )
				{
					isContact = true;
					break;
				}
			}
			return isContact;
		}

		public static bool operator!=(ContactList a, ContactList b)
		{
			// Two nulls are equal and one null is unequal; only two real lists reach the key
			// comparison.
			if ( Object.ReferenceEquals(a, null) )
			{
				if ( Object.ReferenceEquals(b, null) )
					return false;
				else
					return true;
			}

			if ( Object.ReferenceEquals(b, null) )
				return true;

			// Keys compare case-insensitively here, and so do Equals and GetHashCode.
			return 0 != String.Compare(a.Key, b.Key, true);
		}

		public static bool operator==(ContactList a, ContactList b)
		{
			if ( Object.ReferenceEquals(a, null) )
			{
				if ( Object.ReferenceEquals(b, null) )
					return true;
				else
					return false;
			}

			if ( Object.ReferenceEquals(b, null) )
				return false;

			return 0 == String.Compare(a.Key, b.Key, true);
		}

		public override bool Equals(object obj)
		{
			// Equal as == has it: another list whose key differs at most in letter case.
			return this == obj as ContactList;
		}

		public override int GetHashCode()
		{
			// Uses the same case-insensitive rule as ==, so lists that are equal by key hash
			// alike.
			return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Key);
		}

		private void contact_StatusChanged(object sender, PersonEventArgs e)
		{
			// Only the exact status "Online" counts as logged in; any other value, null included,
			// counts as logged out.
			if ( e.Person.Status == "Online" )
				OnContactLoggedIn(e);
			else
				OnContactLoggedOut(e);
		}
	}

	public class ContactListEventArgs
	{
		ContactList contactList;

		public ContactListEventArgs(ContactList contactList)
		{
			this.contactList = contactList;
		}

		public ContactList ContactList
		{
			get { return this.contactList; }
		}
	}
}
