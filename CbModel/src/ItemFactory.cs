using System;
using System.Collections;
using System.IO;
using System.Reflection;
using GroupLab.Networking;
using SideItem;
using System.Windows.Forms;
using PresenceItem;
using InvitationItem;


namespace CbModel
{
	public class ItemFactory
	{
		/// <summary>
		/// One factory per process; later calls return it and ignore their sd and owner arguments.
		/// </summary>
		private static ItemFactory factory;

		Hashtable itemTypes; // of name (string) => type (io.Type)
		SharedDictionary sd;
		Person owner;
		string itemDirectory;

        Hashtable ownerKeyToItems;
        Timer startTmr;

		public static ItemFactory GetItemFactory(SharedDictionary sd, Person owner)
		{
			if ( factory == null )
			{
				factory = new ItemFactory(sd, owner);
			}

			return factory;
		}

		public ItemFactory(SharedDictionary sd, Person owner)
		{
			this.itemTypes = new Hashtable();
			// Plug-in libraries are read from an "items" folder under the current working
			// directory, not the executable's folder. The path is joined with the system's
			// separator: Mono looks for a plug-in's native libraries in the folder of its path.
			this.itemDirectory =
				Path.Combine(Directory.GetCurrentDirectory(), "items");

			this.ownerKeyToItems = new Hashtable();
			this.startTmr = new Timer();
			this.startTmr.Enabled = false;
			this.startTmr.Tick +=
				new EventHandler(this.startTmr_Tick);

			this.sd = sd;
			this.owner = owner;

			LoadItems();
		}

		public IItem GetExistingItem(string key, Person owner)
		{
			Map itemMap = sd[key] as Map;
			string type = itemMap["type"] as string;
			string ownerKey = itemMap["owner"] as string;

			bool master = ( ownerKey == owner.Key );

			return MakeItem(key, type, master);
		}

		public IItem CreateNewItem(string key, string type)
		{
			return MakeItem(key, type, true);
		}

		public IItem MakeItem(string key, string type, bool master)
		{
			IItem item;
			// "Presence" and "invitation" are built in and take priority over any plug-in using
			// the same name; matching is case-sensitive.
			if ( type == "Presence" )
			{
				item = new PresenceItem.PresenceItem();
			}
			else if ( type == "invitation" )
			{
				item = new InvitationItem.InvitationItem();
			}
			else if ( this.itemTypes.Contains(type) )
			{
				Type itemType = this.itemTypes[type] as Type;
				// Plug-in item types need a public parameterless constructor; otherwise ci is null
				// and Invoke throws.
				ConstructorInfo ci = itemType.GetConstructor(Type.EmptyTypes);

				item = ci.Invoke(new object[0] {}) as IItem;
			}
			else
			{
				item = new DefaultItem();
			}

            // this was getting invoked even when owner wasn't in sd yet
            // causing a timer to repeatedly check to see if the owner was there
            // now, its only invoked when owner is in sd already
			string ownerKey = ( sd[key] as Map )["owner"] as string;
			// Items whose owner entry is not yet in sd are queued and started later by the timer
			// tick.
			if ( sd.Contains(ownerKey) )
			{
				item.StartItem(sd, key, master,
                    this.owner.Key);
			}
			else
			{
				StartTimeCheckOwner(ownerKey, key, item, master);
				if ( !startTmr.Enabled )
					startTmr.Enabled = true;
			}

			return item;
		}

		private void StartTimeCheckOwner(string ownerKey, string key,
			IItem item, bool master)
		{
			ArrayList itemInfos;
			if ( ownerKeyToItems.Contains(ownerKey) )
			{
				itemInfos = ownerKeyToItems[ownerKey] as ArrayList;
			}
			else
			{
				itemInfos = new ArrayList();
			}
			Map itemInfo = new Map();
			itemInfo["item"] = item;
			itemInfo["path"] = key;
			itemInfo["master"] = master;
			itemInfos.Add(itemInfo);

			ownerKeyToItems[ownerKey] = itemInfos;
		}

		private void startTmr_Tick(object sender, EventArgs e)
		{
			ArrayList removedOwners = new ArrayList();

			foreach ( string ownerKey in this.ownerKeyToItems.Keys )
			{
				if ( sd.Contains(ownerKey) )
				{
					removedOwners.Add(ownerKey);

					ArrayList itemInfos =
						ownerKeyToItems[ownerKey] as ArrayList;
					foreach ( Map itemInfo in itemInfos )
					{
						string key = itemInfo["path"] as string;
						IItem item = itemInfo["item"] as IItem;
                        // Deferred items start with the master flag that was passed to MakeItem.
                        item.StartItem(sd, key, (bool)itemInfo["master"], this.owner.Key);
					}
				}
			}

			// Keys are removed after the loop because a Hashtable cannot change while its keys are
			// being enumerated.
			foreach ( string key in removedOwners )
				ownerKeyToItems.Remove(key);

			// The timer stops once every queued owner has appeared.
			if ( this.ownerKeyToItems.Keys.Count == 0 )
				this.startTmr.Enabled = false;
		}

		public ICollection GetItemTypeNames()
		{
			ArrayList names = new ArrayList(this.itemTypes.Keys);
			names.Sort();
			// Names come back in reverse alphabetical order.
			names.Reverse();
			return names;
		}

		private void LoadItems()
		{
			TypeFilter interfaceFilter =
				new TypeFilter(MyInterfaceFilter);

			string[] itemFiles =
				Directory.GetFiles(itemDirectory, "*.dll");
			// Adds the folder to the probing path so dependencies of plug-in libraries can be
			// found.
			AppDomain.CurrentDomain.AppendPrivatePath(itemDirectory);
			foreach ( string itemFile in itemFiles )
			{
				try
				{
					Assembly loadedAssembly =
						Assembly.LoadFrom(itemFile);
					Type[] types = loadedAssembly.GetTypes();

					foreach ( Type type in types )
					{
						Type[] matches =
							type.FindInterfaces(interfaceFilter,
								typeof(IItem));
						if ( matches.Length > 0 )
						{
							string typeName = "";
							object[] attrs =
								type.GetCustomAttributes(
								typeof(ItemNameAttribute),
								false);
							if ( attrs.Length == 0 )
							{
								// Without ItemNameAttribute the full type name is the key; a later
								// library with the same name replaces an earlier one.
								typeName = type.ToString();
							}
							else
							{
								typeName =
									( attrs[0] as
									ItemNameAttribute
									).Name;
							}
							this.itemTypes[typeName] = type;
						}
					}
				}
				catch (ReflectionTypeLoadException)
				{
				}
				// A native library in the folder is no plug-in and is passed over.
				catch (BadImageFormatException)
				{
				}
			}
		}

		public static bool MyInterfaceFilter(Type typeObj,
			Object criteriaObj)
		{
			// Interfaces match by their full name, not by type identity.
			if ( typeObj.ToString() == criteriaObj.ToString() )
				return true;
			else
				return false;
		}
	}
}
