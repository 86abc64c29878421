/*
 * Keeps a local model of one place stored in a GroupLab SharedDictionary under its key: the items
 * under Key + "/items/", the people named by member entries, and the place's name, colour and the
 * owner's focus on it. The constructor loads the items and members already present. Activate then
 * subscribes to the dictionary, and when each of six core subscriptions has reported its first
 * SubscriptionChanged, Active turns true and Activated fires. From then on, notifications keep the
 * items and people tables in step and raise ItemAdded, ItemRemoved, PersonSubscribed,
 * PersonUnsubscribed and FocusChanged. Depending on MainModel flags, it also logs user actions
 * into the dictionary and turns them into questions, which two Windows Forms timers write into a
 * datalog entry, either cycled from a file or built from the latest logged event.
 */
#region Using Directive

using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using GroupLab.Networking;

using ColourGenerator;

#endregion

namespace CbModel
{
    /// <summary>
    /// Summary description for Place. Place manges Items and People.
    /// </summary>
    public class Place
    {
        #region Constants

        /// <summary>
        /// Name reported by Name before the place is Active, when the constructor without a name
        /// argument is used.
        /// </summary>
        private const string DefaultName = "Default Place Name";

        #endregion

        #region Private Group Lab Variables

        /// <summary>
        /// The dictionary every path of this place is read from and written to. The constructor
        /// uses it at once through InitPeople and InitItems, which lock its SyncRoot, so it has to
        /// be set before construction.
        /// </summary>
        private SharedDictionary sd;
        /// <summary>
        /// Path of the place in the dictionary. The place's name is stored at this exact path, and
        /// member, item, colour, focus and event paths are built by appending text to it.
        /// </summary>
        private string key;
        /// <summary>
        /// itemChange, nameChange and personChange, together with colourSub, ownerInfoSub and
        /// focusChange, are the six subscriptions whose first SubscriptionChanged sets the matching
        /// flag below, and Active needs all six flags.
        /// </summary>
        private Subscription itemChange;
        private Subscription nameChange;
        private Subscription personChange;

        private Subscription colourSub;
        private Subscription ownerInfoSub;

        /// <summary>
        /// Activate creates the event subscriptions only when MainModel has isLogSD or
        /// isEventQuestions set, and they are null otherwise. This is why the log methods test the
        /// same two flags before reading a Pattern.
        /// </summary>
        private Subscription itemTooltipEventChange;
        private Subscription itemSeparateEventChange;
        private Subscription itemTileEventChange;
        private Subscription placeTooltipEventChange;

        private Subscription placeSeparateEventChange;
        private Subscription placeFocusEventChange;
        private Subscription itemLockEventChange;
        private Subscription itemFocusEventChange;
        private Subscription itemNimbusEventChange;
        private Subscription itemStatusEventChange;
        private Subscription itemPictureEventChange;
        private Subscription itemMessageEventChange;
        private Subscription itemAlertEventChange;
        private Subscription itemInvitationEventChange;
        private Subscription itemActivityResponseEventChange;
        private Subscription itemActivityLogEventChange;
        private Subscription itemPhotoEventChange;

        /// <summary>
        /// Watches Key + "/datalogid" and is created only when time or event questions are on. Its
        /// handler does nothing, and askingQuestion reads that entry itself on each question.
        /// </summary>
        private Subscription datalogSub;

        #endregion

        #region Private members

        /// <summary>
        /// Latest question built by an event handler, waiting for eventTimer's tick. A newer event
        /// before the tick overwrites it, and the tick sets it back to empty after writing it.
        /// </summary>
        private string question = string.Empty;
        /// <summary>
        /// Questions loaded from the file by readingFileQuestions. enumQuestion walks them in order
        /// for promptingTmr and is set to null whenever that timer is stopped.
        /// </summary>
        private System.Collections.ArrayList aQuestions;
        private IEnumerator enumQuestion;

        /// <summary>
        /// Both are Windows Forms timers, so their Tick handlers run on the UI thread's message
        /// loop. promptingTmr exists only with time questions, while eventTimer is always created
        /// but started only with event questions.
        /// </summary>
        private System.Windows.Forms.Timer promptingTmr;
        private System.Windows.Forms.Timer eventTimer = new System.Windows.Forms.Timer();

        #endregion

        #region Private ColourGenerator Variables

        // Events
        private Subscription focusChange;

        #endregion

        #region Private variables

        /// <summary>
        /// items maps each item's dictionary path to its Item, and people maps each person's key to
        /// its Person. Both tables are filled at construction and then changed by the subscription
        /// handlers.
        /// </summary>
        private Hashtable items;
        private Hashtable people;

        private string name;
        private MainModel mainModel;
        /// <summary>
        /// Each flag turns true in its own subscription's first SubscriptionChanged and false in
        /// DeActivate. Active is true only while all six are true.
        /// </summary>
        private bool itemChangeActive;
        private bool nameChangeActive;
        private bool personChangeActive;
        private bool focusChangeActive;
        private bool colourActive;
        private bool ownerInfoActive;
        /// <summary>
        /// Built lazily by the Colour property and kept once built.
        /// </summary>
        private ColourGenerator.ColourGenerator cgen;
        private object tag;


        #endregion
        #region Constructor

        /// <summary>
        /// Fills the tables from what the dictionary already holds. Activate must be called
        /// afterwards to follow changes. All six flags start false, so Active is false and Name
        /// returns the name given here until the subscriptions report.
        /// </summary>
        public Place(SharedDictionary sd, MainModel mainModel, string key, string name)
        {
            this.sd = sd;
            this.mainModel = mainModel;
            this.key = key;
            this.name = name;

            this.items = new Hashtable();
            this.people = new Hashtable();


            // People are loaded first, then items. InitPeople only starts each Person's
            // activation, and the people table fills later through p_Activated as each one
            // finishes.
            InitPeople();
            InitItems();

            this.itemChangeActive = false;
            this.nameChangeActive = false;
            this.personChangeActive = false;
            this.focusChangeActive = false;
            this.colourActive = false;
            this.ownerInfoActive = false;
        }

        /// <summary>
        /// Same as the main constructor with DefaultName as the stored name.
        /// </summary>
        public Place(SharedDictionary sd, MainModel mainModel, string key)
            : this(sd, mainModel, key, DefaultName)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Each subscription is configured between BeginInit and EndInit and bound to the same
        /// dictionary. The core six report through SubscriptionChanged, which drives the Active
        /// flags. DeActivate later disables the core subscriptions created here.
        /// </summary>
        public void Activate()
        {
            // Watch for changes to the name of the place
            nameChange = new Subscription();
            nameChange.BeginInit();
            nameChange.SubscriptionChanged += new SubscriptionChangedEventHandler(nameChange_SubscriptionChanged);
            nameChange.Notified += new SubscriptionEventHandler(nameChange_Notified);
            // The pattern is the place path itself, so only the name entry is watched.
            // nameChange_Notified is empty, because Name reads the entry directly whenever it is
            // asked.
            nameChange.Pattern = Key;
            nameChange.Enabled = true;
            nameChange.Dictionary = sd;
            nameChange.EndInit();


            // Watch for changes to items in this place
            itemChange = new Subscription();
            itemChange.BeginInit();
            itemChange.SubscriptionChanged += new SubscriptionChangedEventHandler(itemChange_SubscriptionChanged);
            itemChange.Notified += new SubscriptionEventHandler(itemsChanged_Notified);
            // Item notifications arrive in itemsChanged_Notified with the item's path. CreateItem
            // writes new items at Key + "/items/" plus a GUID, under the same prefix.
            itemChange.Pattern = Key + "/items/?";
            itemChange.Enabled = true;
            itemChange.Dictionary = sd;
            itemChange.EndInit();



            // Watch for changes to people in this place
            personChange = new Subscription();
            personChange.BeginInit();
            personChange.SubscriptionChanged += new SubscriptionChangedEventHandler(personChange_SubscriptionChanged);
            personChange.Notified += new SubscriptionEventHandler(personChange_Notified);
            // Member entries hold a person key as their value. personChange_Notified reads that
            // value on Added and reads PreviousValue on Removed.
            personChange.Pattern = Key + "/member/?";
            personChange.Enabled = true;
            personChange.Dictionary = sd;
            personChange.EndInit();

            // Watch for changes to how I focus upon this place
            focusChange = new Subscription();
            focusChange.BeginInit();
            // Key and the owner key are joined with no separator. This is the same path the Focus
            // property reads and writes, so setting Focus leads to focusChange_Notified and then
            // FocusChanged.
            focusChange.Pattern = Key + this.mainModel.Owner.Key + "/focus";
            focusChange.Enabled = true;
            focusChange.Dictionary = sd;
            focusChange.SubscriptionChanged += new SubscriptionChangedEventHandler(focusChange_SubscriptionChanged);
            focusChange.Notified += new SubscriptionEventHandler(focusChange_Notified);
            focusChange.EndInit();

            // Watch for changes in the colour of the place
            colourSub = new Subscription();
            colourSub.BeginInit();
            // The colour entry is a Map with red, green and blue values, read by the Colour
            // property. This subscription has no Notified handler and only marks colourActive.
            colourSub.Pattern = Key + "/colour";
            colourSub.Enabled = true;
            colourSub.Dictionary = sd;
            colourSub.SubscriptionChanged += new SubscriptionChangedEventHandler(colourSub_SubscriptionChanged);
            colourSub.EndInit();

            // Watch for changes to my own information in this place
            ownerInfoSub = new Subscription();
            ownerInfoSub.BeginInit();
            // Covers the owner's entries under this place. Only its first SubscriptionChanged
            // matters, and its handler also requires the place entry to exist before raising
            // Activated.
            ownerInfoSub.Pattern = Key + this.mainModel.Owner.Key + "/*";
            ownerInfoSub.Enabled = true;
            ownerInfoSub.Dictionary = sd;
            ownerInfoSub.SubscriptionChanged += new SubscriptionChangedEventHandler(ownerInfoSub_SubscriptionChanged);
            ownerInfoSub.EndInit();

            // Only created when some kind of question is on, since questions are the only thing
            // written through the datalog id.
            if (mainModel.isTimeQuestions || mainModel.isEventQuestions)
            {
                datalogSub = new Subscription();
                datalogSub.BeginInit();
                datalogSub.Pattern = Key + "/datalogid";
                datalogSub.Enabled = true;
                datalogSub.Dictionary = sd;
                datalogSub.SubscriptionChanged += new SubscriptionChangedEventHandler(datalogSub_SubscriptionChanged);
                datalogSub.EndInit();
            }


            if (mainModel.isTimeQuestions == true)
            {
                // Loads the file before the enumerator is taken, so enumQuestion walks the freshly
                // filled list.
                readingFileQuestions();

                // tranverser all the questions contain in the file
                enumQuestion = aQuestions.GetEnumerator();

                // tranverser questions over the datalog
                promptingTmr = new System.Windows.Forms.Timer();
                // Pause in milliseconds between file questions, taken from MainModel.
                promptingTmr.Interval = mainModel.getLapseBtwQuestions;
                promptingTmr.Tick += new EventHandler(promptingTmr_Tick);
                // With no question in the file there is nothing to ask, and the timer stays off.
                if (aQuestions.Count > 0)
                    promptingTmr.Start();
            }

            if (mainModel.isEventQuestions == true)
            {
                // eventTimer starts here with no pending question, so its first tick only stops
                // it. After that, each event handler stores a question and enables the timer
                // again.
                eventTimer.Interval = mainModel.getLapseBtwEventQuestion;
                eventTimer.Tick += new EventHandler(eventTimer_Tick);
                eventTimer.Start();
            }

            // Paths built as Key + Owner.Key are per user, so only this user's own actions on the
            // place are seen there. Paths built on Key alone, such as tile_events, focus_item and
            // status_item, are shared by everyone in the place, so their handlers compare the
            // logged person with the owner to choose the wording.
            if (mainModel.isLogSD || mainModel.isEventQuestions)
            {
                // Feedback subscription for tooltip displaying place
                itemTooltipEventChange = new Subscription();
                itemTooltipEventChange.BeginInit();
                itemTooltipEventChange.Notified += new SubscriptionEventHandler(itemTooltipEventChange_Notified);
                // itemTooltipEventChange_Notified is empty, so tooltip entries are only recorded
                // in the dictionary.
                itemTooltipEventChange.Pattern = Key + this.mainModel.Owner.Key + "/tooltip_events";
                itemTooltipEventChange.Enabled = true;
                itemTooltipEventChange.Dictionary = sd;
                itemTooltipEventChange.EndInit();

                // Feedback subscription for items including, double click on separate screen
                itemSeparateEventChange = new Subscription();
                itemSeparateEventChange.BeginInit();
                itemSeparateEventChange.Notified += new SubscriptionEventHandler(itemSeparateEventChange_Notified);
                itemSeparateEventChange.Pattern = Key + this.mainModel.Owner.Key + "/separate_events";
                itemSeparateEventChange.Enabled = true;
                itemSeparateEventChange.Dictionary = sd;
                itemSeparateEventChange.EndInit();

                // Feedback subscription for display and closed a tile of information
                itemTileEventChange = new Subscription();
                itemTileEventChange.BeginInit();
                itemTileEventChange.Notified += new SubscriptionEventHandler(itemTileEventChange_Notified);
                // This is the path logDisplayTile builds when the key starts with an
                // eight-character prefix such as "/places/".
                itemTileEventChange.Pattern = Key + "/tile_events";
                itemTileEventChange.Enabled = true;
                itemTileEventChange.Dictionary = sd;
                itemTileEventChange.EndInit();

                // Feedback subscription for lock items
                itemLockEventChange = new Subscription();
                itemLockEventChange.BeginInit();
                itemLockEventChange.Notified += new SubscriptionEventHandler(itemLockEventChange_Notified);
                itemLockEventChange.Pattern = Key + this.mainModel.Owner.Key + "/lock_item";
                itemLockEventChange.Enabled = true;
                itemLockEventChange.Dictionary = sd;
                itemLockEventChange.EndInit();

                // Feedback subscription for item focus, move of items, focus of items
                itemFocusEventChange = new Subscription();
                itemFocusEventChange.BeginInit();
                itemFocusEventChange.Notified += new SubscriptionEventHandler(itemFocusEventChange_Notified);
                itemFocusEventChange.Pattern = Key + "/focus_item";
                itemFocusEventChange.Enabled = true;
                itemFocusEventChange.Dictionary = sd;
                itemFocusEventChange.EndInit();


                // Feedback subscription for item events nimbus
                itemNimbusEventChange = new Subscription();
                itemNimbusEventChange.BeginInit();
                itemNimbusEventChange.Notified += new SubscriptionEventHandler(itemNimbusEventChange_Notified);
                itemNimbusEventChange.Pattern = Key + this.mainModel.Owner.Key + "/nimbus_item";
                itemNimbusEventChange.Enabled = true;
                itemNimbusEventChange.Dictionary = sd;
                itemNimbusEventChange.EndInit();

                // Feedback subscription for place focus, focus of place
                placeFocusEventChange = new Subscription();
                placeFocusEventChange.BeginInit();
                placeFocusEventChange.Notified += new SubscriptionEventHandler(placeFocusEventChange_Notified);
                // logPlaceFocus writes to placeFocusEventChange.Pattern, so this subscription's
                // pattern doubles as the target path for the log methods.
                placeFocusEventChange.Pattern = Key + this.mainModel.Owner.Key + "/focus_place";
                placeFocusEventChange.Enabled = true;
                placeFocusEventChange.Dictionary = sd;
                placeFocusEventChange.EndInit();

                // Feedback subscription for tooltip displaying place
                placeTooltipEventChange = new Subscription();
                placeTooltipEventChange.BeginInit();
                placeTooltipEventChange.Notified += new SubscriptionEventHandler(placeTooltipEventChange_Notified);
                placeTooltipEventChange.Pattern = Key + this.mainModel.Owner.Key + "/tooltip_place";
                placeTooltipEventChange.Enabled = true;
                placeTooltipEventChange.Dictionary = sd;
                placeTooltipEventChange.EndInit();

                // Feedback subscription for separate window place
                placeSeparateEventChange = new Subscription();
                placeSeparateEventChange.BeginInit();
                placeSeparateEventChange.Notified += new SubscriptionEventHandler(placeSeparateEventChange_Notified);
                placeSeparateEventChange.Pattern = Key + this.mainModel.Owner.Key + "/separate_place";
                placeSeparateEventChange.Enabled = true;
                placeSeparateEventChange.Dictionary = sd;
                placeSeparateEventChange.EndInit();

                itemStatusEventChange = new Subscription();
                itemStatusEventChange.BeginInit();
                itemStatusEventChange.Notified += new SubscriptionEventHandler(itemStatusEventChange_Notified);
                itemStatusEventChange.Pattern = Key + "/status_item";
                itemStatusEventChange.Enabled = true;
                itemStatusEventChange.Dictionary = sd;
                itemStatusEventChange.EndInit();

                itemPictureEventChange = new Subscription();
                itemPictureEventChange.BeginInit();
                itemPictureEventChange.Notified += new SubscriptionEventHandler(itemPictureEventChange_Notified);
                itemPictureEventChange.Pattern = Key + "/picture_item";
                itemPictureEventChange.Enabled = true;
                itemPictureEventChange.Dictionary = sd;
                itemPictureEventChange.EndInit();

                itemMessageEventChange = new Subscription();
                itemMessageEventChange.BeginInit();
                itemMessageEventChange.Notified += new SubscriptionEventHandler(itemMessageEventChange_Notified);
                itemMessageEventChange.Pattern = Key + "/message_item";
                itemMessageEventChange.Enabled = true;
                itemMessageEventChange.Dictionary = sd;
                itemMessageEventChange.EndInit();

                itemAlertEventChange = new Subscription();
                itemAlertEventChange.BeginInit();
                itemAlertEventChange.Notified += new SubscriptionEventHandler(itemAlertEventChange_Notified);
                itemAlertEventChange.Pattern = Key + "/alert_item";
                itemAlertEventChange.Enabled = true;
                itemAlertEventChange.Dictionary = sd;
                itemAlertEventChange.EndInit();

                itemInvitationEventChange = new Subscription();
                itemInvitationEventChange.BeginInit();
                itemInvitationEventChange.Notified += new SubscriptionEventHandler(itemInvitationEventChange_Notified);
                itemInvitationEventChange.Pattern = Key + this.mainModel.Owner.Key + "/invitation_item";
                itemInvitationEventChange.Enabled = true;
                itemInvitationEventChange.Dictionary = sd;
                itemInvitationEventChange.EndInit();

                itemActivityResponseEventChange = new Subscription();
                itemActivityResponseEventChange.BeginInit();
                itemActivityResponseEventChange.Notified += new SubscriptionEventHandler(itemActivityResponseEventChange_Notified);
                itemActivityResponseEventChange.Pattern = Key + "/activity_item";
                itemActivityResponseEventChange.Enabled = true;
                itemActivityResponseEventChange.Dictionary = sd;
                itemActivityResponseEventChange.EndInit();

                itemPhotoEventChange = new Subscription();
                itemPhotoEventChange.BeginInit();
                itemPhotoEventChange.Notified += new SubscriptionEventHandler(itemPhotoEventChange_Notified);
                // The "*" between Key and "/photo" makes this a wildcard pattern covering many
                // photo paths under the place. itemPhotoEventChange_Notified handles each one
                // through its own e.Path.
                itemPhotoEventChange.Pattern = Key + "*" + "/photo";
                itemPhotoEventChange.Enabled = true;
                itemPhotoEventChange.Dictionary = sd;
                itemPhotoEventChange.EndInit();

                // Writes a first tile entry with an empty type when none exists.
                // itemTileEventChange_Notified reacts only to Modified and skips an empty type, so
                // this entry asks nothing, and later tile writes change an existing entry.
                if (sd.Contains(itemTileEventChange.Pattern) == false)
                {
                    logDisplayTile(false, string.Empty, string.Empty, string.Empty, string.Empty);
                }

                // Writes the place focus entry once with 999, a value
                // placeFocusEventChange_Notified ignores, so this write asks no question.
                if (sd.Contains(placeFocusEventChange.Pattern) == false)
                {
                    logPlaceFocus(999);
                }
            }
        }

        /// <summary>
        /// Stops the timer while the question is written and re-enables it afterwards, so the next
        /// interval counts from after this question.
        /// </summary>
        void promptingTmr_Tick(object sender, EventArgs e)
        {
            this.promptingTmr.Stop();
            this.askingQuestion(nextQuestion());
            this.promptingTmr.Enabled = true;
        }

        /// <summary>
        /// Cycles through the questions loaded from file and starts over at the beginning after the
        /// last one. The timer that calls it runs only when the list holds a question.
        /// </summary>
        private string nextQuestion()
        {
            string temp;

            // Example with three questions: successive ticks return the first, second and third.
            // The fourth MoveNext fails, Reset puts the enumerator before the first element, and
            // MoveNext then returns the first again.
            if (enumQuestion.MoveNext() == true)
            {
                temp = enumQuestion.Current as string;
            }
            else
            {
                enumQuestion.Reset();
                enumQuestion.MoveNext();
                temp = enumQuestion.Current as string;
            }

            return temp;
        }

        /// <summary>
        /// Wraps the question in a Map with the text under "datalog" and the experimenter from
        /// MainModel under "sender". It then writes the Map beneath the place's datalog id, joined
        /// with the owner key.
        /// </summary>
        private void askingQuestion(string question)
        {
            Map temp = new Map();
            temp["datalog"] = question;
            temp["sender"] = mainModel.getExperimenter;
            // If no "/datalogid" entry exists yet, there is no datalog and the question is dropped.
            string datalog = sd[key + "/datalogid"] as string;
            if (datalog != null)
                sd[datalog + this.mainModel.Owner.Key + "/datalogs#-0"] = temp;

        }

        /// <summary>
        /// Builds a new question list on each call. An exception thrown while reading lines is
        /// swallowed, which keeps the lines read up to that point.
        /// </summary>
        private void readingFileQuestions()
        {
            this.aQuestions = new System.Collections.ArrayList();

            //Setup reading from questions.txt file
            // The StreamReader is opened outside the try, so a missing or unreadable file throws
            // out of Activate. It is closed once read.
            StreamReader oFile = new StreamReader(this.mainModel.filename);

            string line;

            //Read file
            try
            {
                while ((line = oFile.ReadLine()) != null)
                {
                    string[] question;

                    // A line counts only if "=" appears after its first character, and the text
                    // between the first "=" and the next one is kept. For example, "Q1=How do you
                    // feel?" adds "How do you feel?", and "a=b=c" adds "b".
                    if (line.IndexOf("=") > 0)
                    {
                        question = line.Split('=');
                        this.aQuestions.Add(question[1]);
                    }
                }
            }
            catch (Exception e)
            {
            }
            // Runs after the catch, so the reader is closed whether or not the loop threw.
            oFile.Close();
        }

        /// <summary>
        /// Each place log method writes only when isEventQuestions or isLogSD is set. That is the
        /// same condition under which Activate created the subscription whose Pattern gives the
        /// path, and otherwise that subscription is null.
        /// </summary>
        public void logPlaceToolTipDisplay()
        {
            if (mainModel.isEventQuestions == true || mainModel.isLogSD == true)
            {
                // Writes the text "true" rather than a bool. The display and dispose pair toggles
                // this one per-user entry, and its Notified handler is empty.
                sd[placeTooltipEventChange.Pattern] = "true";
            }
        }

        public void logPlaceToolTipDispose()
        {
            if (mainModel.isEventQuestions == true || mainModel.isLogSD == true)
            {
                sd[placeTooltipEventChange.Pattern] = "false";
            }
        }

        /// <summary>
        /// Writes the focus as an int at the per-user focus_place path.
        /// placeFocusEventChange_Notified turns it back into text, so 50 appears as "50" in the
        /// question.
        /// </summary>
        public void logPlaceFocus(int focus)
        {
            if (mainModel.isEventQuestions == true || mainModel.isLogSD == true)
            {
                sd[placeFocusEventChange.Pattern] = focus;
            }
        }

        /// <summary>
        /// The separate-window pair writes "true" on display and "false" on close to one per-user
        /// entry. placeSeparateEventChange_Notified does nothing with it, so the entry only records
        /// the state.
        /// </summary>
        public void logPlaceSeparateDisplay()
        {
            if (mainModel.isEventQuestions == true || mainModel.isLogSD == true)
            {
                sd[placeSeparateEventChange.Pattern] = "true";
            }
        }

        public void logPlaceSeparateClose()
        {
            if (mainModel.isEventQuestions == true || mainModel.isLogSD == true)
            {
                sd[placeSeparateEventChange.Pattern] = "false";
            }
        }
        /// <summary>
        /// Stops this place from computing anymore.
        /// </summary>
        public void DeActivate()
        {
            // Does nothing unless all six core subscriptions have reported. Once it runs, Active
            // is false and Name returns the stored name again.
            if (Active == true)
            {
                if (mainModel.isTimeQuestions == true)
                {
                    // Stops the prompting timer and drops the enumerator, the same steps
                    // itemsChanged_Notified takes when a DataLog item is removed.
                    this.promptingTmr.Stop();
                    this.promptingTmr.Enabled = false;
                    if (this.enumQuestion != null)
                    {
                        this.enumQuestion.Reset();
                        this.enumQuestion = null;
                    }
                }

                // Stop any change subscriptions
                nameChangeActive = false;
                itemChangeActive = false;
                personChangeActive = false;
                focusChangeActive = false;
                colourActive = false;
                ownerInfoActive = false;

                nameChange.Enabled = false;
                itemChange.Enabled = false;
                personChange.Enabled = false;
                focusChange.Enabled = false;
                ownerInfoSub.Enabled = false;
            }
        }

        /// <summary>
        /// Returns null while no colour Map exists. Once a Map is found, the generator is built
        /// from it and returned on every later call.
        /// </summary>
        public ColourGenerator.ColourGenerator Colour
        {
            get
            {
                if (cgen == null)
                {
                    Map colourMap = sd[Key + "/colour"] as Map;
                    if (colourMap != null)
                    {
                        // The channels are unboxed as int, so red, green and blue must be stored
                        // as ints. For example, 255, 128 and 0 give an orange base colour.
                        System.Drawing.Color colour = System.Drawing.Color.FromArgb((int)colourMap["red"], (int)colourMap["green"], (int)colourMap["blue"]);
                        cgen = new ColourGenerator.ColourGenerator(colour);
                    }
                }

                return this.cgen;
            }
        }

        /// <summary>
        /// The owner's focus on this place, defaulting to 100 when the dictionary or the entry is
        /// missing. 100 is also the value Subscribe writes for a new member's own focus entry.
        /// </summary>
        public int Focus
        {
            get
            {
                if (sd != null && sd.Contains(Key + this.mainModel.Owner.Key + "/focus"))
                {
                    // The stored value is unboxed as int, so any other type at this path throws
                    // InvalidCastException.
                    return (int)sd[Key + this.mainModel.Owner.Key + "/focus"];
                }

                return 100;
            }

            set
            {
                // Writing here is what focusChange watches, so the setter leads to FocusChanged.
                sd[Key + this.mainModel.Owner.Key + "/focus"] = value;
            }
        }

        /// <summary>
        /// Member entries hold person keys as their values. They are copied while SyncRoot is held,
        /// and each Person is created and activated after the lock is released, so activation never
        /// runs under the lock. Each activated person reaches people through p_Activated, which
        /// raises no PersonSubscribed.
        /// </summary>
        private void InitPeople()
        {
            ArrayList toActivate = new ArrayList();
            lock (sd.SyncRoot)
            {
                foreach (SharedDictionary.Entry entry in (sd[Key + "/member/?"] as IEnumerable))
                {
                    toActivate.Add(entry.Value);
                }
            }

            foreach (string key in toActivate)
            {
                Person tempPerson = new Person(sd, mainModel, key);
                tempPerson.Activated += new PersonEventHandler(p_Activated);
                tempPerson.Activate();
            }
        }

        /// <summary>
        /// Unlike InitPeople, this copies entry paths, since an item is identified by its own path.
        /// The Items go straight into the table without raising ItemAdded.
        /// </summary>
        private void InitItems()
        {
            ArrayList toActivate = new ArrayList();
            lock (sd.SyncRoot)
            {
                foreach (SharedDictionary.Entry entry in (sd[key + "/items/?"] as IEnumerable))
                {
                    toActivate.Add(entry.Path);
                }
            }

            foreach (string key in toActivate)
            {
                items.Add(key, new Item(sd, mainModel, key));
            }
        }

        /// <summary>
        /// Removes the place entry together with every entry whose path extends the key, through
        /// the dictionary's wildcard removal.
        /// </summary>
        public void Delete()
        {
            sd.Remove(key + "*");
        }

        /// <summary>
        /// A person activated more than once, for several member entries or both here and through
        /// personChange_Notified, is kept once under its key.
        /// </summary>
        private void p_Activated(object sender, PersonEventArgs e)
        {
            // Uses the indexer rather than Add, so a repeat replaces the stored Person instead of
            // throwing. Unlike person_Activated, it raises no PersonSubscribed.
            people[e.Person.Key] = e.Person;
        }

        public override string ToString()
        {
            // Returns Name, so the text follows the same Active rule: the dictionary entry once
            // active, the stored name before.
            return Name;
        }

        /// <summary>
        /// Gets the mainmodel for this place.
        /// </summary>
        public MainModel MainModel
        {
            get
            {
                return mainModel;
            }
        }

        /// <summary>
        /// Writes a new item Map holding its type, the creator's key and the place key under a
        /// fresh GUID path. The local items table is left alone here, and the item appears there
        /// when itemChange reports the new path.
        /// </summary>
        public void CreateItem(string itemType)
        {
            string Keypath = Key + "/items/" + System.Guid.NewGuid().ToString();
            Map map = new Map();

            map["type"] = itemType;
            map["owner"] = mainModel.Owner.Key;
            map["place"] = Key;
            sd[Keypath] = map;

            // If the item is a presence, make the SharedDictionary
            // a transient at that presence Key. This allows us to easily
            // purge the SharedDictionary of items that were created when
            // the person was long since gone from Cb.
            if (itemType == "Presence")
            {
                sd[Keypath + ".transient"] = sd.Id;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns a value that indicates whether this object is currently populated with data.
        /// </summary>
        public bool Active { get { return itemChangeActive && nameChangeActive && personChangeActive && focusChangeActive && colourActive && ownerInfoActive; } }

        /// <summary>
        /// Gets the name of the Place.
        /// </summary>
        public string Name
        {
            get
            {
                // While Active, the name is read from the place entry on every call, so changes to
                // that entry show at once. Before activation or after DeActivate, the stored name
                // is used, and a non-string entry yields null.
                if (Active == true)
                {
                    return sd[key] as string;
                }
                return name;
            }
        }

        /// <summary>
        /// Returns the key for this user in the Place
        /// </summary>
        /// <returns></returns>
        private string getKeyForThisUser()
        {
            // Returns the path of the first member entry whose value is the owner's key, or
            // string.Empty when none matches. The break means later duplicate memberships are not
            // looked at.
            string tempKey = string.Empty;

            foreach (SharedDictionary.Entry entry in (sd[key + "/member/?"] as IEnumerable))
            {
                if ((string)entry.Value == this.mainModel.Owner.Key)
                {
                    tempKey = entry.Path;
                    break;
                }
            }

            return tempKey;
        }


        /// <summary>
        /// Gets or sets user data
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// Retrieves the path in the shared dictionary for this object.
        /// </summary>
        public string Key
        {
            get { return key; }
        }

        /// <summary>
        /// Returns a set of keys for the items contained in this place.
        /// </summary>
        public ICollection Items
        {
            // The values are Item objects keyed by path, returned in Hashtable order rather than
            // as keys. The collection is a live view of the table.
            get { return items.Values; }
        }

        public int NumPeople
        {
            get
            {
                // Counts member entries in the dictionary on each call instead of using the people
                // table. A member whose Person has not yet activated is counted, and a person with
                // two member entries counts twice.
                int numPeople = 0;
                foreach (object o in (sd[key + "/member/?"] as IEnumerable))
                {
                    numPeople++;
                }

                return numPeople;
            }
        }

        /// <summary>
        /// Returns a set of keys for the people involved in this place.
        /// </summary>
        public ICollection People
        {
            // Person objects keyed by person key rather than the keys themselves. The table is
            // filled by p_Activated and person_Activated and emptied one person at a time by
            // personChange_Notified.
            get { return people.Values; }
        }

        /// <summary>
        /// Joins a give user to this place.
        /// </summary>
        /// <param name="key"></param>
        public void Subscribe(Person person)
        {
            // IsSubscribed checks only the local people table, which gains the person after the
            // member notification arrives and the Person activates. Until then, each call writes
            // another member entry under a fresh GUID path, with a focus of 100 beneath it.
            if (this.IsSubscribed(person) == false)
            {
                string key = this.key + "/member/" + System.Guid.NewGuid().ToString();
                sd[key] = person.Key;
                sd[key + "/focus"] = 100;
            }
        }

        /// <summary>
        /// Removes a user from this place.
        /// </summary>
        /// <param name="key"></param>
        public void Unsubscribe(Person person)
        {
            // Collects every member entry that holds this person's key before removing any, so
            // nothing is removed while the entries are being enumerated. Each removed member path
            // also loses its focus entry.
            ArrayList memberPaths = new ArrayList();
            foreach (SharedDictionary.Entry entry in (sd[key + "/member/?"] as IEnumerable))
            {
                if ((string)entry.Value == person.Key)
                {
                    memberPaths.Add(entry.Path);
                }
            }

            foreach (string remove in memberPaths)
            {
                sd.Remove(remove);
                if (sd.Contains(remove + "/focus"))
                {
                    sd.Remove(remove + "/focus");
                }
            }

            // These are wildcard patterns, and the check and removal go through the dictionary's
            // pattern matching. Key and the person key are joined with no separator, as in the
            // focus and event paths.
            if (sd.Contains(this.Key + person.Key + "/*"))
            {
                sd.Remove(this.Key + person.Key + "/*");
            }

            if (sd.Contains(this.Key + "/items/*" + person.Key + "/*"))
            {
                sd.Remove(this.Key + "/items/*" + person.Key + "/*");
            }
        }

        /// <summary>
        /// Equal as == has it: another place whose key differs at most in letter case.
        /// </summary>
        public override bool Equals(object obj)
        {
            // For a non-Place object, obj as Place is null, and == then returns false because this
            // is not null.
            return obj != null && this == obj as Place;
        }

        public override int GetHashCode()
        {
            // Hashes the key case-insensitively, so places equal under ==, for example with keys
            // "/places/A" and "/places/a", also hash alike.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.Key);
        }

        public bool IsSubscribed(Person person)
        {
            // Checks by person key in the local table only. The dictionary's member entries are
            // not consulted.
            return people.Contains(person.Key);
        }
        #endregion

        #region Private Event Handlers

        private void itemsChanged_Notified(object sender, SubscriptionEventArgs e)
        {
            // Look to compute events which affect the place's item set.
            if (e.Reason == SubscriptionNotification.Added)
            {
                // Make sure the item is still in the dictionary. Since the subscription
                // is pattern based, it may be that we got the notification just before
                // the thing was going to be deleted. Doing this check can protect us
                // from a nasty NullRef error. 

                // There are still timing issues with this code.
                if (sd.Contains(e.Path))
                {
                    // If the item was added to the place
                    Item item = new Item(sd, mainModel, e.Path);
                    // A path already in items, such as one loaded by InitItems, is not added again
                    // and raises no ItemAdded.
                    if (!items.Contains(e.Path))
                    {
                        items.Add(e.Path, item);
                        OnItemAdded(new ItemEventArgs(item));
                    }
                }
            }
            // If the item was removed from the place
            else if (SubscriptionNotification.Removed == e.Reason
                && items.Contains(e.Path))
            {
                Item item = (Item)items[e.Path];
                if (item != null)
                {
                    // Removing a DataLog item also stops the file questions and drops their
                    // enumerator, since askingQuestion writes into the datalog.
                    if (item.Type == "DataLog")
                    {
                        if (mainModel.isTimeQuestions == true)
                        {
                            this.promptingTmr.Stop();
                            this.promptingTmr.Enabled = false;
                            if (this.enumQuestion != null)
                            {
                                this.enumQuestion.Reset();
                                this.enumQuestion = null;
                            }
                        }
                    }
                    // The item leaves the table before ItemRemoved fires, so handlers see Items
                    // without it.
                    items.Remove(e.Path);

                    OnItemRemoved(new ItemEventArgs(item));
                }
            }
        }

        /// <summary>
        /// Occurs when a new item was added to this place.
        /// </summary>
        public event ItemEventHandler ItemAdded;

        /// <summary>
        /// Fires <see cref="ItemAdded"/>
        /// </summary>
        protected virtual void OnItemAdded(ItemEventArgs e)
        {
            if (ItemAdded != null)
            {
                ItemAdded(this, e);
            }
        }

        /// <summary>
        /// Occurs when a new item is removed from this place.
        /// </summary>
        public event ItemEventHandler ItemRemoved;

        /// <summary>
        /// Fires <see cref="ItemRemoved"/>
        /// </summary>
        protected virtual void OnItemRemoved(ItemEventArgs e)
        {
            if (ItemRemoved != null)
            {
                ItemRemoved(this, e);
            }
        }

        /// <summary>
        /// Occurs when a new person was added to this place.
        /// </summary>
        public event PersonEventHandler PersonSubscribed;

        /// <summary>
        /// Fires <see cref="PersonSubscribed"/>
        /// </summary>
        protected virtual void OnPersonSubscribed(PersonEventArgs e)
        {
            if (PersonSubscribed != null)
            {
                PersonSubscribed(this, e);
            }
        }

        /// <summary>
        /// Occurs when a person is removed from this place.
        /// </summary>
        public event PersonEventHandler PersonUnsubscribed;

        /// <summary>
        /// Fires <see cref="PersonUnsubscribed"/>
        /// </summary>
        protected virtual void OnPersonUnsubscribed(PersonEventArgs e)
        {
            if (PersonUnsubscribed != null)
            {
                PersonUnsubscribed(this, e);
            }
        }

        /// <summary>
        /// Occurs when this place is computed.
        /// </summary>
        public event PlaceEventHandler Activated;

        /// <summary>
        /// Fires <see cref="Activated"/>
        /// </summary>
        protected virtual void OnActivate(PlaceEventArgs e)
        {
            // Called by whichever SubscriptionChanged handler, after setting its own flag, finds
            // all six flags set.
            if (Activated != null)
            {
                Activated(this, e);
            }
        }

        /// <summary>
        /// Occurs when my focus upon this place changes.
        /// </summary>
        public event EventHandler FocusChanged;

        /// <summary>
        /// Fires <see cref="FocusChanged"/>
        /// </summary>
        protected virtual void OnFocusChanged(EventArgs e)
        {
            if (FocusChanged != null)
            {
                FocusChanged(this, e);
            }
        }

        private void personChange_Notified(object sender, SubscriptionEventArgs e)
        {
            // New people joining the place.
            if (e.Reason == SubscriptionNotification.Added)
            {
                // The member entry's value is the person key. A Person that is already active goes
                // straight to person_Activated, and otherwise it is added when its Activated event
                // fires.
                Person person = new Person(sd, mainModel, (string)e.Value);
                if (person.Active == false)
                {
                    person.Activated += new PersonEventHandler(person_Activated);
                    person.Activate();
                }
                else
                {
                    person_Activated(null, new PersonEventArgs(person));
                }
            }
            else if (SubscriptionNotification.Removed == e.Reason
                && people.Contains((string)e.PreviousValue))
            {
                Person person = (Person)people[e.PreviousValue];

                bool deleteItem = true;
                // When the owner leaves, the owner's items in this place are deleted, and with
                // isItemsPermanent set only Presence items are. Example: the owner has a Chat and
                // a Presence with isItemsPermanent on, so the Chat sets deleteItem false and stays
                // while the Presence sets it true and is deleted. With the flag off, both are
                // deleted.
                if (person == mainModel.Owner)
                {
                    // remove all other avatars and overview item, if I leave this place
                    foreach (Item item in this.Items)
                    {
                        if (person == item.Owner)
                        {
                            if (mainModel.isItemsPermanent == true)
                            {
                                deleteItem = item.Type == "Presence" ? true : false;
                            }

                            if (deleteItem == true)
                            {
                                item.Delete();
                                deleteItem = true;
                            }
                        }
                    }
                }

                // The person leaves people before PersonUnsubscribed fires, so handlers see People
                // without them.
                people.Remove(e.PreviousValue);
                OnPersonUnsubscribed(new PersonEventArgs(person));
            }
        }

        private void nameChange_Notified(object sender, SubscriptionEventArgs e)
        {
        }

        /// <summary>
        /// Each SubscriptionChanged handler sets its flag only the first time it runs. Activated is
        /// raised only by the handler that completes the set of six, so it fires at most once until
        /// DeActivate clears the flags.
        /// </summary>
        private void nameChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
        {
            if (!nameChangeActive)
            {
                nameChangeActive = true;

                if (Active == true)
                {
                    OnActivate(new PlaceEventArgs(this));
                }
            }
        }

        private void itemChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
        {
            if (!itemChangeActive)
            {
                itemChangeActive = true;

                if (Active == true)
                {
                    OnActivate(new PlaceEventArgs(this));
                }
            }
        }

        private void personChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
        {
            if (!personChangeActive)
            {
                personChangeActive = true;

                if (Active == true)
                {
                    OnActivate(new PlaceEventArgs(this));
                }
            }
        }

        /// <summary>
        /// Raises PersonSubscribed only for a key not yet in people, so a person already loaded by
        /// InitPeople joins with no event.
        /// </summary>
        private void person_Activated(object sender, PersonEventArgs e)
        {
            if (!IsSubscribed(e.Person))
            {
                people.Add(e.Person.Key, e.Person);
                OnPersonSubscribed(e);
            }
        }



        /// <summary>
        /// Determines whether the places are NOT equal.
        /// </summary>
        /// <param name="a">The first place to compare.</param>
        /// <param name="b">the second place to compare.</param>
        /// <returns>True if the places are NOT equal.</returns>
        public static bool operator !=(Place a, Place b)
        {
            // Mirrors ==. Two nulls are equal and a single null is unequal, and otherwise the keys
            // are compared ignoring case, so "/places/A" and "/places/a" name the same place.
            if (object.ReferenceEquals(a, null))
            {
                if (object.ReferenceEquals(b, null))
                {
                    return false;
                }
                return true;
            }

            if (object.ReferenceEquals(b, null))
            {
                return true;
            }

            return !(0 == string.Compare(a.Key, b.Key, true));
        }

        /// <summary>
        /// Determines whether the places are equal.
        /// </summary>
        /// <param name="a">The first place to compare.</param>
        /// <param name="b">the second place to compare.</param>
        /// <returns>True if the places are equal.</returns>
        public static bool operator ==(Place a, Place b)
        {
            if (object.ReferenceEquals(a, null))
            {
                if (object.ReferenceEquals(b, null))
                {
                    return true;
                }
                return false;
            }

            if (object.ReferenceEquals(b, null))
            {
                return false;
            }

            // string.Compare with ignoreCase true uses the current culture, the same culture rule
            // GetHashCode uses.
            return 0 == string.Compare(a.Key, b.Key, true);
        }

        private void focusChange_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
        {
            if (!focusChangeActive)
            {
                focusChangeActive = true;

                if (Active == true)
                {
                    OnActivate(new PlaceEventArgs(this));
                }
            }
        }

        /// <summary>
        /// Any notification on the owner's focus path raises FocusChanged, whatever its reason.
        /// </summary>
        private void focusChange_Notified(object sender, SubscriptionEventArgs e)
        {
            OnFocusChanged(new EventArgs());
        }

        private void colourSub_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
        {
            if (!colourActive)
            {
                colourActive = true;

                if (Active == true)
                {
                    OnActivate(new PlaceEventArgs(this));
                }
            }
        }

        private void ownerInfoSub_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
        {
            if (!ownerInfoActive)
            {
                ownerInfoActive = true;

                // This handler also requires the place entry itself. If it is the last of the six
                // to report while the place entry is missing, it raises no Activated.
                if (Active == true && sd.Contains(Key))
                {
                    OnActivate(new PlaceEventArgs(this));
                }
            }
        }

        #endregion

        private void datalogSub_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e)
        {
        }

        #region Feedback and Accountability: Logging in Shared Dictionary and Asking Questions about user's behavior

        /// <summary>
        /// Logs a tile only when event questions are on. master is true when the item's owner key
        /// is this user's key, and the item id is logged as empty.
        /// </summary>
        public void createItem_btnClick(string itemType, string ownerKey, string ownerName)
        {
            if (mainModel.isEventQuestions == true)
            {
                bool master = mainModel.Owner.Key == ownerKey ? true : false;
                logDisplayTile(master, itemType, ownerKey, ownerName, "");
            }


        }

        // Display a tile in the middle of workspace due to one of the following actions: 1. I create a search chat, 2. I remove one of my items, 3. Someone (nb and/or me) adds a chat with me in search in the chat widget, and 4. Someone removes one of my items.
        private void logDisplayTile(bool master, string itemType, string itemOwnerKey, string itemOwnerName, string itemID)
        {
            try
            {
                // Substring(8) drops the first eight characters of Key, so a key such as
                // "/places/abc" gives "/places/abc/tile_events", the path itemTileEventChange
                // watches. A key shorter than eight characters throws, and the catch drops the
                // write.
                string idPath = this.Key.Substring(8);
                string tileEventsPath = "/places/" + idPath + "/tile_events";

                Map itemFeedback = new Map();
                itemFeedback.Add("master", master);
                // "open" is always "true" here, so this method logs only creations. The close
                // branch of itemTileEventChange_Notified reads "owner" and "ownerid", which this
                // Map does not contain.
                itemFeedback.Add("open", "true");
                itemFeedback.Add("type", itemType);
                itemFeedback.Add("id", itemID);
                itemFeedback.Add("person", itemOwnerName);
                itemFeedback.Add("personid", itemOwnerKey);
                sd[tileEventsPath] = itemFeedback;
            }
            catch (Exception e)
            {
            }
        }


        private void itemTooltipEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
        }

        private void itemNimbusEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            // Only modifications ask a question. The nimbus value is turned into text, "999" is
            // skipped as the default, and a nimbus of 3 gives "Why have you changed your nimbus to
            // 3?" in direct mode.
            if (SubscriptionNotification.Modified == e.Reason)
            {
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string nimbus = tempMap["nimbus"].ToString();

                    if (nimbus != "999")
                    {
                        if (mainModel.isDirectQuestions == true)
                        {
                            question = "Why have you changed your nimbus to " + nimbus + "?";
                        }
                        else
                        {
                            question = "Why do you want people to see you different? What are you trying to communicate?";
                        }

                        // Enabling eventTimer schedules a question for the next tick, which writes
                        // whatever question holds at that moment.
                        this.eventTimer.Enabled = true;
                    }
                }
            }
        }

        private void itemSeparateEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string opened = tempMap["open"] as string;
                    string itemType = tempMap["type"] as string;

                    // Verify if this is the presence
                    if (itemType == "Presence")
                    {
                        // For a Presence, the id names the presence item's entry, and its owner
                        // key decides the wording. The owner's own presence becomes "yourself",
                        // another person's presence becomes that person's name from the
                        // dictionary, and a missing entry leaves an empty type.
                        string infoId = tempMap["id"] as string;

                        // Verify if this is me
                        if (this.sd.Contains(infoId) == true)
                        {
                            Map presenceMap = this.sd[infoId] as Map;

                            string ownerPresence = presenceMap["owner"] as string;

                            itemType = this.mainModel.Owner.Key.ToString() == ownerPresence ? "yourself" : this.sd[ownerPresence] as string;
                        }
                        else
                        {
                            itemType = string.Empty;
                        }
                    }

                    // Example in direct mode: open "true" on a Chat gives "Why have you opened
                    // separate window of Chat?".
                    opened = opened == "true" ? "opened" : "closed";
                    if (mainModel.isDirectQuestions == true)
                    {
                        question = "Why have you " + opened + " separate window of " + itemType + "?";
                    }
                    else
                    {
                        question = "What are you seeking in the bigger screen of " + itemType + "?";
                    }

                    this.eventTimer.Enabled = true;
                }
            }
        }

        // Display a tile in the middle of workspace due to one of the following actions: 1. I create a search chat, 2. I remove one of my items, 3. Someone (nb and/or me) adds a chat with me in search in the chat widget, and 4. Someone removes one of my items.
        private void itemTileEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                // Verify if this is the map
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string opened = tempMap["open"] as string;
                    string ownerkey = tempMap["personid"] as string;
                    string owner = tempMap["person"] as string;
                    string itemType = tempMap["type"] as string;

                    string ownerItemKey = string.Empty;
                    string ownerItem = string.Empty;

                    // The first entry written by Activate has an empty type and is skipped here.
                    if (itemType.Length > 0)
                    {
                        // Open "true" means a tile was created. Any other value is a close, where
                        // the actor's name becomes "someone" and the removed item's owner name and
                        // key are read for the wording.
                        if (opened == "true")
                        {
                            opened = "created";
                        }
                        else
                        {
                            opened = "closed";
                            owner = "someone";

                            //Every time someone removes an item, it is detected from one of the place:  properly me and the creator of the item
                            ownerItem = tempMap["owner"] as string;
                            // Item.logCloseTile writes the owner's key under "ownerid".
                            ownerItemKey = tempMap["ownerid"] as string;
                        }

                        // 4 All events related directly to me are related to create, close chat or close item by others. When I create a new chat, I will always see what I create.
                        if (this.mainModel.Owner.Key.ToString() == ownerkey)
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Why have you " + opened + " a " + itemType + " item?";
                            }
                            else
                            {
                                if (opened == "created")
                                {
                                    question = "What do you want to communicate with a new " + itemType + " item?";
                                }
                                else
                                {
                                    if (ownerItemKey == this.mainModel.Owner.Key.ToString())
                                    {
                                        question = "Why have you removed information you have posted earlier?";
                                    }
                                    else
                                    {
                                        question = "Why have you removed information posted by " + ownerItem + "? How do you feel by deleting others’ information?";
                                    }
                                }
                            }
                        }
                        else {
                            // For another user's action, non-direct closes are worded by whether
                            // the removed item was this user's, compared through ownerid.
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Have you noticed that " + owner + " has " + opened + " a " + itemType + " item?";
                            }
                            else
                            {
                                if (opened == "created")
                                {
                                    question = "Have you noticed new information in CB? Is it relevant for you?";
                                }
                                else
                                {
                                    if (ownerItemKey == this.mainModel.Owner.Key.ToString())
                                    {
                                        question = "Are you missing information earlier posted in CB by you? Does it affect you?";
                                    }
                                    else
                                    {
                                        question = "Are you missing information earlier posted in CB by others? Does it affect you?";
                                    }
                                }
                            }
                        }
                        // Reached for any non-empty type, whether the action was this user's or
                        // someone else's.
                        this.eventTimer.Enabled = true;
                    }
                }
            }
        }

        // Display a tooltip while place is focus show owner, type and placename
        private void placeTooltipEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
        }

        // Separate place mode
        private void placeSeparateEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
        }

        // Change the place size
        private void placeFocusEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                // Make sure the item is still in the dictionary.  
                if (this.sd.Contains(e.Path) == true)
                {
                    // The text before the first "/users" in the path is taken as the place key,
                    // and its entry supplies the place name used in the question.
                    string placeKey = e.Path.Substring(0, e.Path.IndexOf("/users"));
                    string placeName = this.sd[placeKey] as string;

                    string focusValue = sd[e.Path].ToString();

                    // Ignore the default value
                    if (focusValue != "999")
                    {
                        // Example: focus 50 in a place named Lab gives "Why have changed focus of
                        // place Lab to 50?" in direct mode.
                        if (mainModel.isDirectQuestions == true)
                        {
                            question = "Why have changed focus of place " + placeName + " to " + focusValue.ToString() + "?";
                        }
                        else
                        {
                            question = "Why have you changed the size of items in place " + placeName + "?";
                        }

                        this.eventTimer.Enabled = true;
                    }
                }
            }
        }

        // Change the item lock
        private void itemLockEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                // Make sure the item is still in the dictionary.  
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string locked = tempMap["locked"] as string;
                    // A Presence is named "yourself", and other types are named "item" plus the
                    // type. locked is compared with "True", the text a bool gives. Example,
                    // non-direct, locked "True" on a Chat: "Why have you locked the size of item
                    // Chat item ?".
                    string itemType = tempMap["type"] as string == "Presence" ? "yourself" : "item " + tempMap["type"];

                    if (mainModel.isDirectQuestions == true)
                    {
                        question = "Why have you changed the locked option of your item " + itemType + " to " + locked + "?";
                    }
                    else
                    {
                        locked = locked == "True" ? "locked" : "unlocked";

                        question = "Why have you " + locked + " the size of " + itemType + " item ?";
                    }

                    this.eventTimer.Enabled = true;
                }
            }
        }

        // Change only my focus with any item
        private void itemFocusEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                // Make sure the item is still in the dictionary.  
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string master = tempMap["master"] as string;
                    string focusValue = tempMap["focus"].ToString();

                    string ownerkey = tempMap["personid"] as string;
                    string owner = tempMap["person"] as string;

                    string ownerItemKey = tempMap["ownerid"] as string;
                    // An ownerid without "/users" is treated as a place key and named "place "
                    // plus that entry's value. Otherwise the logged owner name is used.
                    string ownerItem = ownerItemKey.IndexOf("/users") < 0 ? "place " + this.sd[ownerItemKey] : tempMap["owner"] as string;

                    string ownerItemType = tempMap["type"] as string;

                    // Three cases: this user changed the focus of an item it masters; this user
                    // changed the focus of someone else's item; or, with awareness display on,
                    // someone else changed the focus of this user's presence.
                    if (this.mainModel.Owner.Key.ToString() == ownerkey)
                    {
                        if (master == "True")
                        {
                            ownerItemType = ownerItemType == "Presence" ? "yourself" : "item " + ownerItemType;

                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Why have you changed the focus of " + ownerItemType + " to " + focusValue.ToString() + "?";
                            }
                            else
                            {
                                question = "Why have you changed the size of " + ownerItemType + "?";
                            }
                        }
                        else
                        {
                            // Chat and DataLog are named by type alone and a Presence by its
                            // owner's name. Other types become the owner's name plus "'s " and the
                            // type, so owner N with type Status gives "N's Status".
                            switch (ownerItemType)
                            {
                                case "Chat":
                                    ownerItemType = "item Chat";
                                    break;
                                case "DataLog":
                                    ownerItemType = "item DataLog";
                                    break;
                                case "Presence":
                                    ownerItemType = ownerItem;
                                    break;
                                default:
                                    ownerItemType = ownerItem + "'s " + ownerItemType;
                                    break;
                            }

                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Why have you changed the focus of " + ownerItemType + " to " + focusValue.ToString() + "?";
                            }
                            else
                            {
                                question = "Why have you changed the size of " + ownerItemType + "?";

                                // this is all about awareness the itemtype is the presence of the other person
                                if (ownerItemType == ownerItem && mainModel.isDisplayAwareness)
                                {
                                    question = question + " What are you trying to communicate to " + ownerItem + "?";
                                }
                            }
                        }
                    }
                    else if (this.mainModel.Owner.Key.ToString() == ownerItemKey && ownerItemType == "Presence" && mainModel.isDisplayAwareness)
                    {
                        if (mainModel.isDirectQuestions == true)
                        {
                            question = "Have you noticed that " + owner + " has changed your focus to " + focusValue.ToString() + "?";
                        }
                        else
                        {
                            question = "Have you noticed that " + owner + " has changed the way to see you? What does this mean for you? ";
                        }
                    }

                    // Reached even when none of the three cases applied, in which case the tick
                    // asks whatever question is pending, if any.
                    this.eventTimer.Enabled = true;
                }
            }
        }

        // item status 
        private void itemStatusEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                // Make sure the item is still in the dictionary.  
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string status = tempMap["status"] as string;

                    string ownerkey = tempMap["personid"] as string;
                    string owner = tempMap["person"] as string;
                    string ownerItemKey = tempMap["ownerid"] as string;
                    string ownerItem = tempMap["owner"] as string;

                    string ownerItemType = tempMap["type"] as string;

                    // Only an empty status is skipped. Example: status "Away" set by this user
                    // gives "Why have you changed your status to Away?" in direct mode.
                    if (status != string.Empty)
                    {
                        if (this.mainModel.Owner.Key.ToString() == ownerkey)
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Why have you changed your status to " + status + "?";
                            }
                            else
                            {
                                question = "What are you trying to communicate by changing your status to " + status + "?";
                            }
                        }
                        else
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Have you noticed that " + owner + " has changed status to " + status + "?";
                            }
                            else
                            {
                                question = "Have you noticed that " + owner + " has changed status to " + status + "? How does it affect you?";
                            }
                        }

                        this.eventTimer.Enabled = true;
                    }
                }
            }
        }

        // item picture
        private void itemPictureEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                // Make sure the item is still in the dictionary.  
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string ownerkey = tempMap["personid"] as string;
                    string owner = tempMap["person"] as string;
                    string ownerItemKey = tempMap["ownerid"] as string;
                    string ownerItem = tempMap["owner"] as string;

                    string picture = tempMap["picture"] as string;

                    // Only an empty picture text is skipped. The picture value never appears in
                    // the question, only who changed it.
                    if (picture != string.Empty)
                    {
                        if (this.mainModel.Owner.Key.ToString() == ownerkey)
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Why have you changed your picture?";
                            }
                            else
                            {
                                question = "What are you trying to communicate by changing your picture?";
                            }
                        }
                        else
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Have you noticed that " + owner + " has changed his/her picture?";
                            }
                            else
                            {
                                question = "Have you noticed that " + owner + " has changed picture? How does it affect you? Does it have a specific meaning for you?";
                            }
                        }

                        this.eventTimer.Enabled = true;
                    }
                }
            }
        }

        // item message
        private void itemMessageEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                // Make sure the item is still in the dictionary.  
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    // Message entries name the actor under "ownerid" and "owner", while status and
                    // picture entries use "personid" and "person".
                    string ownerkey = tempMap["ownerid"] as string;
                    string owner = tempMap["owner"] as string;

                    string message = tempMap["message"] as string;

                    if (message != string.Empty)
                    {
                        if (this.mainModel.Owner.Key.ToString() == ownerkey)
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Why have you changed your message?";
                            }
                            else
                            {
                                question = "What do you want to communicate by changing your message?";
                            }
                        }
                        else
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Have you noticed that " + owner + " has changed message?";
                            }
                            else
                            {
                                question = "Have you noticed that " + owner + " has changed message? How does this affect you? Does it have a specific meaning for you?";
                            }
                        }

                        this.eventTimer.Enabled = true;
                    }
                }
            }
        }

        // item buzz
        private void itemAlertEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                // Make sure the item is still in the dictionary.  
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string from = tempMap["from"] as string;
                    string to = tempMap["to"] as string;

                    // from and to are keys whose dictionary entries hold display names. A question
                    // is built only when both are non-empty, worded by whether this user sent the
                    // buzz.
                    if (from != string.Empty && to != string.Empty)
                    {
                        string toName = this.sd[to] as string;
                        string fromName = this.sd[from] as string;

                        if (this.mainModel.Owner.Key.ToString() == from)
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Why have you buzz " + toName + "?.  Have you got any reaction?";
                            }
                            else
                            {
                                question = "Are you getting attention from " + toName + "? How do you feel using the buzz option?";
                            }
                        }
                        else
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Have you noticed that " + fromName + " tried to catch your attention?  Have you reacted?";
                            }
                            else
                            {
                                question = "What does it mean for you that " + fromName + " is looking for attention? How does it affect you? How are you going to react?";
                            }
                        }

                        this.eventTimer.Enabled = true;
                    }
                }
            }
        }

        // item invitation
        private void itemInvitationEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                // Make sure the item is still in the dictionary.  
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string inviter = tempMap["inviter"] as string;
                    string inviterName = this.sd[inviter] as string;

                    string invitee = tempMap["invitee"] as string;
                    string inviteeName = this.sd[invitee] as string;
                    string inviteePlace = this.sd[tempMap["place"] as string] as string;

                    // The names are looked up before this check. Only the inviter gets a new
                    // question, but the timer is enabled for any non-empty pair, so another user's
                    // tick asks whatever question is pending.
                    if (inviter != string.Empty && invitee != string.Empty)
                    {
                        if (this.mainModel.Owner.Key.ToString() == inviter)
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Why have you invited " + inviteeName + " to place " + inviteePlace + "?.  Have you got any reaction?";
                            }
                            else
                            {
                                question = "Are you getting attention from " + inviteeName + "? How do you feel using the invitation option?";
                            }
                        }

                        this.eventTimer.Enabled = true;
                    }
                }
            }
        }

        // item activity response
        private void itemActivityResponseEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            if (SubscriptionNotification.Modified == e.Reason)
            {
                // Make sure the item is still in the dictionary.  
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string initiatorid = tempMap["initiatorid"] as string;
                    string initiatorname = tempMap["initiatorname"] as string;

                    // Both the initiator key and name must be non-empty. The key decides whether
                    // the wording addresses this user or names the initiator.
                    if (initiatorid != string.Empty && initiatorname != string.Empty)
                    {
                        if (this.mainModel.Owner.Key.ToString() == initiatorid)
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Why have you response to an activity?";
                            }
                            else
                            {
                                question = "What do you want to communicate by responding to an activity?";
                            }
                        }
                        else
                        {
                            if (mainModel.isDirectQuestions == true)
                            {
                                question = "Have you noticed that " + initiatorname + " has response to an activity?";
                            }
                            else
                            {
                                question = "Have you noticed that " + initiatorname + " has response to an activity? How does this affect you?";
                            }
                        }

                        this.eventTimer.Enabled = true;
                    }
                }
            }
        }

        // item Photo
        private void itemPhotoEventChange_Notified(object sender, SubscriptionEventArgs e)
        {
            // Photos also react to Added, not just Modified, so new photo entries under the
            // wildcard pattern prompt questions.
            if (SubscriptionNotification.Modified == e.Reason || SubscriptionNotification.Added == e.Reason)
            {
                if (this.sd.Contains(e.Path) == true)
                {
                    Map tempMap = this.sd[e.Path] as Map;

                    string photoSender = tempMap["sender"] as string;
                    // The photo's sender is compared with this user's name, read from the owner's
                    // own entry, rather than with a key.
                    string ownerName = this.sd[mainModel.Owner.Key.ToString()] as string;

                    if (ownerName == photoSender)
                    {
                        if (mainModel.isDirectQuestions == true)
                        {
                            question = "Why have you added a new photo?";
                        }
                        else
                        {
                            question = "What do you want to communicate by adding a new photo?";
                        }
                    }
                    else
                    {
                        if (mainModel.isDirectQuestions == true)
                        {
                            question = "Have you noticed that " + photoSender + " has added a new photo?";
                        }
                        else
                        {
                            question = "Have you noticed that " + photoSender + " has added a new photo? How does this affect you?";
                        }
                    }

                    this.eventTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Stops first, so each tick asks at most one question. Clearing question afterwards means
        /// a later tick with no new event writes nothing.
        /// </summary>
        private void eventTimer_Tick(object sender, EventArgs e)
        {
            this.eventTimer.Stop();
            if (question != string.Empty)
            {
                askingQuestion(question);

                question = string.Empty;
            }
        }


        #endregion

    }
}
