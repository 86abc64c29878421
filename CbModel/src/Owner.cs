/*
 * Represents a person in a shared dictionary: it marks the person online, then follows place
 * membership, invitations and, in contacts mode, contact lists and a default presence entry.
 * Activate must run before DeActivate, since it creates the subscriptions. The first
 * SubscriptionChanged of each subscription (for default presence, its first notification) sets a
 * flag and calls CheckActive, which raises Activated once every required flag is on. Membership
 * and invitation notifications build a Place, remember it by entry path and activate it.
 * SubscribedPlace and InvitedPlace wait for that place's Activated event, while removals take the
 * remembered place back and raise their events at once.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

using GroupLab.Networking;

namespace CbModel
{
	public class Owner : Person
	{
    /// <summary>
    /// Each subscription is paired with a flag that turns true on its first report and back to
    /// false in DeActivate; CheckActive reads the flags.
    /// </summary>
    private Subscription subscriptionChange;
    private bool subscriptionChangeActive;

    private Subscription contactListChange;
    private bool contactListChangeActive;

    private Subscription invitationChange;
    private bool invitationChangeActive;

    /**<summary>
       subscription to defaultpresence 
    </summary>
    */
    private Subscription defaultPresence;

    /**<summary>
       Flag that indicates whether defaultpresence
       subscription is active
    </summary>
    */
    private bool defaultPresenceActive;
    /**<summary>
       Item of owners defaultpresence
    </summary>
    */
    private Item defaultPresenceItem;

    /// <summary>
    /// Keys of places whose activation has finished, so IsSubscribed stays false while a place is
    /// still activating.
    /// </summary>
    private ArrayList subscribedPlaceKeys;

    /// <summary>
    /// Keyed by the contact list's full dictionary path, as delivered in the notification.
    /// </summary>
    private Hashtable contactLists; //Hashtable of contactlists

    /// <summary>
    /// Keyed by place key and holding the invitation entry as an Item, so a place has at most one
    /// invitation here.
    /// </summary>
    private Hashtable invitations; //Hashtable of invitations

    private Hashtable activatedPlaces; //Hashtable of membership or invitation path => the Place activated for it

    // Constructor
    public Owner(SharedDictionary sd, MainModel mainModel, string email, string displayName) : base(sd,mainModel, email, displayName)
		{}

    // Constructor
    public Owner(SharedDictionary sd, MainModel mainModel, string key ) : base(sd, mainModel, key)
		{}

    /// <summary>
    /// base.InitPerson runs first, then the collections are created before any subscription can
    /// deliver into them. The online marker is written together with a ".transient" sibling that
    /// holds this dictionary's Id, the same pairing used for default presence.
    /// </summary>
    protected override void InitPerson() {
      base.InitPerson();

      subscribedPlaceKeys = new ArrayList();

      contactLists = new Hashtable();

      invitations = new Hashtable();

      activatedPlaces = new Hashtable();

      subscriptionChangeActive = false;

      contactListChangeActive = false;

      defaultPresenceActive = false;

      //Set online property
      sd[Key+"/online"] = "online";

      //set transient property
      sd[Key+"/online.transient"] = sd.Id; 
    }

    /// <summary>
    /// True as soon as the invitation entry is added, before the invited place has finished
    /// activating.
    /// </summary>
    public bool IsInvited(Place place) {
      return invitations.Contains(place.Key);
    }

    /// <summary>
    /// Equal as == has it: a person whose key differs at most in letter case.
    /// </summary>
    public override bool Equals(object obj) {
      return this == obj as Person;
    }
    /// <summary>
    /// Uses the same case-insensitive comparison as Equals, so keys such as "Key" and "KEY" give
    /// equal objects the same hash.
    /// </summary>
    public override int GetHashCode() {
      return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Key);
    }
    /// <summary>
    /// The membership and invitation subscriptions are always created, while the contact list and
    /// default presence subscriptions exist only in contacts mode. CheckActive follows that split.
    /// </summary>
    public override void Activate() {
      base.Activate();

      //Subscribe to changes in place membership
      subscriptionChange = new Subscription();
      subscriptionChange.BeginInit();
      subscriptionChange.Notified+=new SubscriptionEventHandler(subscriptionChange_Notified);
      subscriptionChange.SubscriptionChanged+=new SubscriptionChangedEventHandler(subscriptionChange_SubscriptionChanged);
      subscriptionChange.Pattern = "/places/?/member/?";
      subscriptionChange.Enabled = true;
      subscriptionChange.Dictionary = sd;
      subscriptionChange.EndInit();

      //Subscribe to changes in contactlist
      if (mainModel.ContactsMode) {
        contactListChange = new Subscription();
        contactListChange.BeginInit();
        contactListChange.Notified+=new SubscriptionEventHandler(contactListChange_Notified);
        contactListChange.SubscriptionChanged+=new SubscriptionChangedEventHandler(contactListChange_SubscriptionChanged);
        contactListChange.Pattern = Key+"/contactlist/?/?";
        contactListChange.Enabled = true;
        contactListChange.Dictionary = sd;
        contactListChange.EndInit();
      }

      //Subscribe to changes in invitations
      invitationChange = new Subscription();
      invitationChange.BeginInit();
      invitationChange.Notified+=new SubscriptionEventHandler(invitationChange_Notified);
      invitationChange.SubscriptionChanged+=new SubscriptionChangedEventHandler(invitationChange_SubscriptionChanged);
      invitationChange.Pattern = "/places/?/invited/?";
      invitationChange.Enabled = true;
      invitationChange.Dictionary = sd;
      invitationChange.EndInit();

      //Subscribe to changes in default presence
      if (mainModel.ContactsMode) {
        defaultPresence = new Subscription();
        defaultPresence.BeginInit();
        defaultPresence.SubscriptionChanged+=new SubscriptionChangedEventHandler(defaultPresence_SubscriptionChanged);
        defaultPresence.Notified+=new SubscriptionEventHandler(defaultPresence_Notified);
        defaultPresence.Pattern = Key+"/default_presence";
        defaultPresence.Enabled = true;
        defaultPresence.Dictionary = sd;
        defaultPresence.EndInit();
      }

    }

    /// <summary>
    /// The flags are reset so that CheckActive cannot report activation again until the
    /// subscriptions report anew.
    /// </summary>
    public override void DeActivate() {
      base.DeActivate();
      //Disable subscriptions
      subscriptionChangeActive = false;
      invitationChangeActive = false;
      subscriptionChange.Enabled = false;
      invitationChange.Enabled = false;
      // The contact list and default presence subscriptions exist only in contacts mode.
      if (mainModel.ContactsMode) {
        contactListChangeActive = false;
        defaultPresenceActive = false;
        contactListChange.Enabled = false;
        defaultPresence.Enabled = false;
      }
    }

    /// <summary>
    /// Adds a membership entry under a fresh GUID whose value is this owner's key. For example, a
    /// place key "/places/p1" gives "/places/p1/member/&lt;guid&gt;". The resulting notification,
    /// not this call, drives activation and the SubscribedPlace event.
    /// </summary>
    public void SubscribePlace(Place place) {
      string pkey = place.Key+"/member/"+Guid.NewGuid().ToString();
      sd[pkey] = Key;
      sd[pkey+"/focus"] = 100;
    }

    public void UnsubscribePlace(Place place) {
      place.Unsubscribe(this);
    }

    /// <summary>
    /// Returns null when no invitation is held for the place, because a Hashtable lookup of a
    /// missing key gives null.
    /// </summary>
    public Item Invitation(Place place) {
      return (Item)invitations[place.Key];
    }

    #region EVENTHANDLING -------------------------------
    public event PlaceEventHandler SubscribedPlace;
    /// <summary>
    /// Each raiser checks for null first, because invoking an event with no handlers would throw.
    /// </summary>
    protected virtual void OnSubscribedPlace(PlaceEventArgs e) {
      if (SubscribedPlace != null) {
        SubscribedPlace(this, e);
      }
    }
    public event PlaceEventHandler UnsubscribedPlace;
    protected virtual void OnUnsubscribedPlace(PlaceEventArgs e) {
      if (UnsubscribedPlace != null) {
        UnsubscribedPlace(this, e);
      }
    }
    public event PlaceEventHandler InvitedPlace;
    protected virtual void OnInvitedPlace(PlaceEventArgs e) {
      if (InvitedPlace != null) {
        InvitedPlace(this, e);
      }
    }
    public event PlaceEventHandler UninvitedPlace;
    protected virtual void OnUninvitedPlace(PlaceEventArgs e) {
      if (UninvitedPlace != null) {
        UninvitedPlace(this, e);
      }
    }
    public event ContactListEventHandler ContactListAdded;
    protected virtual void OnContactListAdded(ContactListEventArgs e) {
      if (ContactListAdded != null) {
        ContactListAdded(this, e);
      }
    }
    public event ContactListEventHandler ContactListRemoved;
    protected virtual void OnContactListRemoved(ContactListEventArgs e) {
      if (ContactListRemoved != null) {
        ContactListRemoved(this, e);
      }
    }
    #endregion

    #region ACTIVATION ---------------------------------

    /// <summary>
    /// Each handler calls this only when its own flag first turns true. Outside contacts mode,
    /// three flags suffice. In contacts mode, the owner contact, contact list and default presence
    /// flags must also be set.
    /// </summary>
    protected override void CheckActive() {
      if (subscriptionChangeActive && nameChangeActive && invitationChangeActive) {
        if ((ownerContactActive && contactListChangeActive && defaultPresenceActive) || !mainModel.ContactsMode) {
          OnActivated(new PersonEventArgs(this)); 
        }
      }
    }

    #endregion

    #region Invitation & Subscription listener -----------

    private void subscriptionChange_Notified(object sender, SubscriptionEventArgs e) {
      // On removal the new value is null, so ownership is judged by the previous value. Entries of
      // other people pass by.
      if ((e.Value == null && (string)e.PreviousValue == Key) || (string)e.Value == Key) {
        //Extract place key
        int index = e.Path.LastIndexOf("/member");
        string placeKey = e.Path.Substring(0, index);
        Place place = new Place(sd, mainModel, placeKey);

        if (e.Reason == SubscriptionNotification.Added) {
          // The place is remembered by entry path so that the removal branch can hand out the same
          // instance.
          activatedPlaces[e.Path] = place;
          place.Activated+=new PlaceEventHandler(subscribedPlace_Activated);
          place.Activate();
        }
        else if (SubscriptionNotification.Removed == e.Reason) {
          // On delete the key is removed and UnsubscribedPlace is raised, with the place that was
          // activated for the entry, even if it never finished activating.
          place = TakeActivatedPlace(e.Path, place);
          subscribedPlaceKeys.Remove(place.Key);
          OnUnsubscribedPlace(new PlaceEventArgs(place));
        }
      }
    }
    /// <summary>
    /// The place activated for a membership or invitation entry, taken off the list; the fresh
    /// place when none was activated for it.
    /// </summary>
    private Place TakeActivatedPlace(string path, Place fresh) {
      Place place = activatedPlaces[path] as Place;
      activatedPlaces.Remove(path);
      return place != null ? place : fresh;
    }

    private void subscribedPlace_Activated(object sender, PlaceEventArgs e) {
      // The key check ensures that a place activating more than once raises SubscribedPlace only
      // once.
      if (!subscribedPlaceKeys.Contains(e.Place.Key)) {
        subscribedPlaceKeys.Add(e.Place.Key);


        //Notify listeners that we subscribed a new place
        OnSubscribedPlace(e);
      }
    }

    /// <summary>
    /// Unlike subscriptions, there is no dedupe here, so InvitedPlace is raised each time the
    /// invited place reports activation.
    /// </summary>
    private void invitedPlace_Activated(object sender, PlaceEventArgs e) {
      //Notify listeners that new place was invited to
      OnInvitedPlace(e);     
    }

    private void subscriptionChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e) {
      if (!subscriptionChangeActive) {
        subscriptionChangeActive = true;
        CheckActive();
      }
    }

    public bool IsSubscribed(Place place) {
      return subscribedPlaceKeys.Contains(place.Key);
    }

    /// <summary>
    /// The entry is written at Key/contactlist/&lt;guid&gt;/presence. Its two segments after
    /// "contactlist" match the two wildcards of the contact list pattern, so the write comes back
    /// as an Added notification.
    /// </summary>
    public void CreateContactList(string name) {
      Map contactList = new Map();
      contactList["owner"] = Key;
      contactList["type"] = "Presence";
      contactList["name"] = name;
      sd[Key+"/contactlist/"+Guid.NewGuid().ToString()+"/presence"] = contactList;
    }
    private void contactListChange_Notified(object sender, SubscriptionEventArgs e) {
      if (e.Reason == SubscriptionNotification.Added) { 
          ContactList contactList=new ContactList(sd, mainModel, this, e.Path);
          // Add, unlike the indexer, throws ArgumentException if this path is already held.
          // ContactListAdded is raised only once the list reports activation.
          contactLists.Add(e.Path, contactList);
          contactList.Activated+=new ContactListEventHandler(contacts_Activated);
          contactList.Activate();
          
      }
      else if (SubscriptionNotification.Removed == e.Reason) {
        // A path that was never added yields null here, and that null is passed on in the event
        // args.
        ContactList contactList = (ContactList)contactLists[e.Path];
        contactLists.Remove(e.Path);
        OnContactListRemoved(new ContactListEventArgs(contactList));
      }
    }

    private void contactListChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e) {
      if (!contactListChangeActive) {
        contactListChangeActive = true;
        CheckActive();
      }
    }
    private void contacts_Activated(object sender, ContactListEventArgs e) {
        OnContactListAdded(new ContactListEventArgs(e.ContactList));
    }


    private void invitationChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e) {
      if (!invitationChangeActive) {
        invitationChangeActive = true;
        CheckActive();
      }
    }

    /// <summary>
    /// On removal the value is null, so the invitee is read from the previous map. Maps without an
    /// "invitee" entry, or those naming someone else, are ignored.
    /// </summary>
    private void invitationChange_Notified(object sender, SubscriptionEventArgs e) {
      Map invitation = null;
      if (e.Value == null) {
        invitation = e.PreviousValue as Map;
      }
      else  {
        invitation = e.Value as Map;
      }
      if (invitation != null && invitation.Contains("invitee") && invitation["invitee"] as string == Key) {
        //Extract place key
        int index = e.Path.LastIndexOf("/invited");
        string placeKey = e.Path.Substring(0, index);
        Place place = new Place(sd, mainModel, placeKey);

        if (e.Reason == SubscriptionNotification.Added) {
          Item invitationItem = new Item(sd, mainModel, e.Path);
          // A second invitation entry for the same place and invitee takes the place of the first.
          invitations[place.Key] = invitationItem;

          activatedPlaces[e.Path] = place;
          place.Activated+=new PlaceEventHandler(invitedPlace_Activated);
          place.Activate();
        }
        else if (SubscriptionNotification.Removed == e.Reason) {
          invitations.Remove(place.Key);
          // The place activated for the invitation stops, with its question timers.
          place = TakeActivatedPlace(e.Path, place);
          place.DeActivate();
          OnUninvitedPlace(new PlaceEventArgs(place));
        }
      }
    }

    /// <summary>
    /// Each subscription change rewrites the default presence entry with an empty place and stamps
    /// its ".transient" sibling with this dictionary's Id. That write comes back as a notification,
    /// which sets the flag.
    /// </summary>
    private void defaultPresence_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e) {
      Map item = new Map();
      item["type"] = "Presence";
      item["owner"] = Key;
      item["place"] = string.Empty;
      sd[Key+"/default_presence"] = item;
      sd[Key+"/default_presence.transient"] = sd.Id;
    }

    private void defaultPresence_Notified(object sender, SubscriptionEventArgs e) {
      // The item is rebuilt on every notification, but the flag and CheckActive run only on the
      // first.
      defaultPresenceItem = new Item(sd, mainModel, e.Path);
      if (!defaultPresenceActive) {
        defaultPresenceActive = true;
        CheckActive();
      }
    }
    #endregion
  }

  /// <summary>
  /// Carries the person handed to Activated listeners. CheckActive builds it with this owner.
  /// </summary>
  public class PersonEventArgs {
    private Person person;
    public PersonEventArgs(Person person) {
      this.person = person;
    }
    public Person Person {
      get { return person; }
    }
  }

}
