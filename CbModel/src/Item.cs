/*
 * Wraps the item object that ItemFactory builds for one shared-dictionary entry, whose Map must
 * carry "owner", "type" and "place" fields. The constructor decides mastership by comparing the
 * entry's owner with the local owner and subscribes to a per-item delete signal. When logging is
 * on, it also seeds the log records. Display calls are forwarded to the inner item, and its
 * changes are passed on as ImportanceChangedUp followed by ItemChanged. Delete only writes the
 * signal; each Item watching that key is then notified and stops its inner item, and the master
 * instance also removes the item's entries.
 */
using System;
using GroupLab.Networking;
using System.Windows.Forms;
using SideItem;
using System.Timers;
using System.Net.NetworkInformation;

namespace CbModel
{
	public class Item
	{
		SharedDictionary sd;
		string key;
        string type;
		MainModel mainModel;
		object tag;
        IItem item;
		/// <summary>
		/// True when the local owner posted this item; it decides which instance removes the item's
		/// entries on deletion.
		/// </summary>
		bool master;

		string deletePath;
		Subscription deleteSub;

		/// <summary>
		/// Starts at 100. The Importance setter compares against it to choose the up or down event.
		/// </summary>
		int importance;

        //path name for tooltip event logging, these will be constant
        string displayTooltipPath;
        string closeTooltipPath;

        //path name for separate event logging
        string displaySeparatePath;
        string closeSeparatePath;

        //path name for close event logging
        string closeTilePath;

        //path name for focus change event logging
        string focusChangePath;

        //path name for lock change event logging
        string lockChangePath;

		public Item(SharedDictionary sd, MainModel mainModel,
            string key)
		{
			this.sd = sd;
			this.mainModel = mainModel;
			this.key = key;

            // A missing or non-Map entry makes the next line throw, so the entry must exist before
            // an Item is built.
            Map itemMap = this.sd[Key] as Map;
            string ownerKey = itemMap["owner"] as string;
            type = itemMap["type"] as string;
			master = this.mainModel.Owner.Key == ownerKey;
			importance = 100;

            // GetItemFactory returns one shared factory; the dictionary and owner given here
            // matter only if no factory exists yet.
            ItemFactory factory = ItemFactory.GetItemFactory(this.sd,
                this.mainModel.Owner);
            // The factory either starts the inner item now or, if the owner's entry is not yet
            // present, starts it later from its timer.
            item = factory.GetExistingItem(this.key, this.mainModel.Owner);
            item.ItemChanged += new ChangeEventHandler(item_ItemChanged);
            
            // Each item has its own signal path, so this subscription fires only for this key.
            deletePath = "/delete_item/" + Key;
            deleteSub = new Subscription();
            deleteSub.BeginInit();
            deleteSub.Dictionary = this.sd;
            deleteSub.Pattern = deletePath;
            deleteSub.Notified += 
                new SubscriptionEventHandler(deleteSub_Notified);
            deleteSub.EndInit();

            // The item's own "place" entry is the root for log paths. For example an item at
            // "/ws1/items/42" or an invitation at "/ws1/invited/7" of place "/ws1" gives "/ws1".
            string initPath = itemMap["place"] as string;

            // With neither switch set, the log path fields stay null.
            if (mainModel.isLogSD || mainModel.isEventQuestions)
            {

                //setup for all the different logging paths
                displayTooltipPath = initPath + mainModel.Owner.Key + "/tooltip_events";
                // Opening and closing a tooltip share one path per person, so a close record
                // replaces the open one. For place "/ws1" and owner key "/u1", both are
                // "/ws1/u1/tooltip_events".
                closeTooltipPath = initPath + mainModel.Owner.Key + "/tooltip_events";
                displaySeparatePath = initPath + mainModel.Owner.Key + "/separate_events";
                closeSeparatePath = initPath + mainModel.Owner.Key + "/separate_events";
                // Tile and focus records sit directly under the place, so every person writes to
                // one shared record; the lock record is per person, like the tooltip and separate
                // ones.
                closeTilePath = initPath + "/tile_events";
                focusChangePath = initPath + "/focus_item";
                lockChangePath = initPath + mainModel.Owner.Key + "/lock_item";

                //this creates the tooltip entry in the shared dictionary
                if (!sd.Contains(displayTooltipPath))
                {
                    // Seeds only when the path is absent, so a record already written there is
                    // kept; the seed is an "open" record.
                    logDisplayTooltip();

                }

                //this handles the rest of the 'separate' events
                if (!sd.Contains(displaySeparatePath))
                {
                    logDisplaySeparate();

                }

                //this handles the 'closed' events
                if (!sd.Contains(closeTilePath))
                {
                    // The tile seed names no owner: master is "False" and both owner fields are
                    // empty.
                    logCloseTile(false, string.Empty);
                }
                if (!sd.Contains(focusChangePath))
                {
                    // Focus is seeded as 0, and the lock below as an empty string.
                    logFocusChange(0);
                }
                if (!sd.Contains(lockChangePath))
                {
                    logLockChange(string.Empty);
                }
            }
		}

        public string Type
        {
            get
            {
                return type;
            }
        }

		public Place Place
		{
			get
			{
				Map itemMap = sd[Key] as Map;
				// Resolves the place from the entry's "place" field on each read; nothing is
				// cached.
				string placeKey = itemMap["place"] as string;
				return mainModel.GetPlace(placeKey);
			}
		}

		public bool Master
		{
			get { return master; }
		}

		public Person Owner
		{
			get
			{
				Person person = null;
                // Returns null once the entry is gone, for example after the master has removed it
                // on deletion.
                if ( sd.Contains(Key) )
				{
					Map itemMap = sd[Key] as Map;
					string personKey = itemMap["owner"] as string;
					person = mainModel.GetPerson(personKey);
				}
				return person;
			}
		}

		public string Key
		{
			get { return key; }
		}


		public object Tag
		{
			get { return tag; }

			set { tag = value; }
		}

        public bool isLogSD
        {
            get { return mainModel.isLogSD; }
        }

		public void Delete()
		{
			// Tell the rest of the network the item was destroyed.
			this.sd[deletePath] = "delete";
		}

		public override bool Equals(object obj)
		{
			// Equal as == has it: another item whose key differs at most in letter case.
			return this == obj as Item;
		}

		public override int GetHashCode()
		{
			// Uses the same case-insensitive rule as ==, so equal items hash alike.
			return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Key);
		}
        
        public void SeparateItem()
        {
            item.SeparateItem();
        }

        public Control GetTransientFocus(System.Drawing.Size size)
        {
            return item.GetTransientFocus(size);
        }
        
        public void StopItem()
        {
            item.StopItem();
        }

        public Control GetTile(int focus)
        {
            return item.GetTile(focus);
        }
 
        public void StartItem(SharedDictionary sd, string path,
                              bool master)
        {
			// The arguments are not used; the inner item starts with the key and master flag fixed
			// at construction and the local owner's key.
			this.item.StartItem(this.sd, key, this.master,
                                this.mainModel.Owner.Key);
        }
        /// <summary>
        /// Required method for Equals override.
        /// </summary>
		public static bool operator!=(Item a, Item b)
		{
			// Two nulls are equal and one null is unequal; two items compare by key, ignoring case
			// under the current culture.
			if ( Object.ReferenceEquals(a, null) )
			{
				if ( Object.ReferenceEquals(b, null) )
					return false;
				else
					return true;
			}

			if ( Object.ReferenceEquals(b, null) )
				return true;

			return 0 != String.Compare(a.Key, b.Key, true);
		}

        /// <summary>
        /// Required method for Equals override.
        /// </summary>
		public static bool operator==(Item a, Item b)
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

		public event ChangeEventHandler ItemChanged;

		private void OnChanged(ChangeEventArgs e)
		{
			if ( ItemChanged != null )
				ItemChanged(this, e);
		}


		public event ChangeEventHandler ImportanceChangedUp;

		private void OnImportanceChangedUp(ChangeEventArgs e)
		{
			if ( ImportanceChangedUp != null )
				ImportanceChangedUp(this, e);
		}


		public event ChangeEventHandler ImportanceChangedDown;

		private void OnImportanceChangedDown(ChangeEventArgs e)
		{
			if ( ImportanceChangedDown != null )
				ImportanceChangedDown(this, e);
		}

		public int Importance
		{
			get { return importance; }

            set
            {
                // Only a strictly larger value counts as up: 100 to 120 raises
                // ImportanceChangedUp, while 100 to 100 or 100 to 80 raises ImportanceChangedDown.
                // Both carry the new value.
                bool up = value > importance;
                importance = value;
                ChangeEventArgs args = new ChangeEventArgs(importance);
                if ( up == true )
                    OnImportanceChangedUp(args);
                else
                    OnImportanceChangedDown(args);
            }
		}


		private void item_ItemChanged(object sender, ChangeEventArgs e)
		{
			// Any change in the inner item raises importance up first and then ItemChanged, both
			// with the inner item's arguments.
			OnImportanceChangedUp(e);
			OnChanged(e);
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			OnImportanceChangedDown(new ChangeEventArgs(1));
		}

		public override string ToString()
		{
			// Falls back to object.ToString, the class name, when the entry is gone, is not a Map,
			// or has no string type.
			string s = base.ToString();
			if ( sd.Contains(this.Key) )
			{
                Map itemMap = sd[Key] as Map;
                if ( itemMap != null )
                {
                    string type = itemMap["type"] as string;
                    if ( type != null )
                        s = type;
                }
			}
			return s;
		}

		private void deleteSub_Notified(object sender, SubscriptionEventArgs e)
		{
			// Only the signal's creation is acted on; other reasons, such as its later removal,
			// are ignored.
			if ( e.Reason == SubscriptionNotification.Added )
			{
				StopItem();

				// Only the owner's instance removes the item's entries, matched by the Key+"*"
				// pattern.
				if ( Master )
				    sd.Remove(this.Key+"*");

				// The signal is cleared once the dictionary reports nothing for Key+"*", so it is
				// not left behind after the entries are gone.
				if ( !sd.Contains(this.Key+"*") )
				    sd.Remove(deletePath);

				// The item is gone, and so is the need to hear of its deletion.
				deleteSub.Enabled = false;
			}
		}

        /// <summary>
        /// Writes an open record naming the item, its type and the local person to the tooltip
        /// path; logCloseTooltip differs only in "open" being "false".
        /// </summary>
        public void logDisplayTooltip()
        {
            // Any exception, such as a missing entry leaving itemMap null, is swallowed and leaves
            // the previous record in place.
            try
            {
                Map event_details = new Map();
                event_details.Add("open", "true");

                Map itemMap = sd[Key] as Map;

                string type = itemMap["type"] as string;
                string id = Key;
                string personId = mainModel.Owner.Key;

                event_details.Add("type", type);
                event_details.Add("id", id);
                event_details.Add("person", mainModel.Owner.DisplayName);
                event_details.Add("personid", personId);

                sd[displayTooltipPath] = event_details;
            }
            catch (Exception)
            {
            }

        }

        public void logCloseTooltip()
        {
            try
            {
                Map event_details = new Map();
                event_details.Add("open", "false");

                Map itemMap = sd[Key] as Map;

                string type = itemMap["type"] as string;
                string id = Key;
                string personId = mainModel.Owner.Key;

                event_details.Add("type", type);
                event_details.Add("id", id);
                event_details.Add("person", mainModel.Owner.DisplayName);
                event_details.Add("personid", personId);

                sd[closeTooltipPath] = event_details;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same record shape as the tooltip logs, written to the separate-events path.
        /// </summary>
        public void logDisplaySeparate()
        {
            try
            {
                Map event_details = new Map();
                event_details.Add("open", "true");

                Map itemMap = sd[Key] as Map;

                string type = itemMap["type"] as string;
                string id = Key;
                string personId = mainModel.Owner.Key;

                event_details.Add("type", type);
                event_details.Add("id", id);
                event_details.Add("person", mainModel.Owner.DisplayName);
                event_details.Add("personid", personId);

                sd[displaySeparatePath] = event_details;
            }
            catch (Exception)
            {
            }
        }

        public void logCloseSeparate()
        {
            try
            {
                Map event_details = new Map();
                event_details.Add("open", "false");

                Map itemMap = sd[Key] as Map;

                string type = itemMap["type"] as string;
                string id = Key;
                string personId = mainModel.Owner.Key;

                event_details.Add("type", type);
                event_details.Add("id", id);
                event_details.Add("person", mainModel.Owner.DisplayName);
                event_details.Add("personid", personId);

                sd[closeSeparatePath] = event_details;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The master argument is logged as given, not taken from the Master property. The owner's
        /// name is read only when ownerId is non-empty, so the seed call with an empty id logs an
        /// empty name.
        /// </summary>
        public void logCloseTile(bool master, string ownerId)
        {
            try
            {
                Map event_details = new Map();
                event_details.Add("master", master.ToString());
                event_details.Add("open", "false");

                Map itemMap = sd[Key] as Map;

                string type = itemMap["type"] as string;
                string id = Key;
                string personId = mainModel.Owner.Key;
                string ownerName = ownerId.Length > 0 ? sd[ownerId] as string : "";

                event_details.Add("type", type);
                event_details.Add("id", id);
                event_details.Add("person", mainModel.Owner.DisplayName);
                event_details.Add("personid", personId);
                event_details.Add("ownerid", ownerId);
                event_details.Add("owner", ownerName);

                sd[closeTilePath] = event_details;

            }
            catch (Exception)
            {
            }
        }

        public void logFocusChange( int focus)
        {
            try
            {
                Map event_details = new Map();
                // The focus is stored as an int, unlike the string flags of the other records. The
                // owner id comes from the item entry, and its name is read from the owner's own
                // entry.
                event_details.Add("focus", focus);
                event_details.Add("master", Master.ToString());

                Map itemMap = sd[Key] as Map;

                string type = itemMap["type"] as string;
                string id = Key;
                string ownerId = itemMap["owner"] as string;
                string ownerName = sd[ownerId] as string;
                string personId = mainModel.Owner.Key;
                string personName = mainModel.Owner.DisplayName;

                event_details.Add("type", type);
                event_details.Add("id", id);
                event_details.Add("person", personName);
                event_details.Add("personid", personId);
                event_details.Add("ownerid", ownerId);
                event_details.Add("owner", ownerName);

                sd[focusChangePath] = event_details;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records the lock value as given; the constructor seeds it with an empty string.
        /// </summary>
        public void logLockChange(string locked)
        {
            try
            {
                Map event_details = new Map();
                event_details.Add("locked", locked);

                Map itemMap = sd[Key] as Map;

                string type = itemMap["type"] as string;
                string id = Key;
                string personId = mainModel.Owner.Key;

                event_details.Add("type", type);
                event_details.Add("id", id);
                event_details.Add("person", mainModel.Owner.DisplayName);
                event_details.Add("personid", personId);

                sd[lockChangePath] = event_details;
            }
            catch (Exception)
            {
            }
        }
        
	}

	public class ItemEventArgs : EventArgs
	{
		Item item;

		public ItemEventArgs(Item item)
		{
			this.item = item;
		}

		public Item Item
		{
			get { return this.item; }
		}
	}
}
