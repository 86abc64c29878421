using System;
using System.ComponentModel;
using System.Collections;
using System.Windows.Forms;

using ColourGenerator;
using GroupLab.Networking;

namespace CbModel {
	/// <summary>
	/// Provides the main access to the Shared Dictionary-based model
	/// of the system.  All operations on the model are performed
	/// through this class.
	/// </summary>
	public class MainModel : System.ComponentModel.Component {
        /// <summary>
        /// Timer lengths in milliseconds: 3600000 ms is one hour, 1800000 half an hour, 900000 a
        /// quarter hour, 60000 one minute.
        /// </summary>
        private const int _HOUR = 3600000;
        private const int _HALF = 1800000;
        private const int _QUARTER = 900000;
        private const int _MINUTE = 60000;
        /// <summary>
        /// Name returned by getExperimenter; it is a fixed value, not read from the settings file.
        /// </summary>
        private const string _EXPERIMENTER = "System";
        /// <summary>
        /// Person.Activate and Person.CheckActive both read this through ContactsMode; while it is
        /// false no contact or presence subscriptions are made, and people activate on name and
        /// status alone.
        /// </summary>
        private const bool contactsMode = false;    // new pcm feature not currently used

		private SharedDictionary		sd;

		private PromptForLoginForm		loginForm;

		private string					ownerName;		// The name of the Owner, for creation on connection
		private string					ownerEmail;		// The email of the Owner, for creation on connection
		private string					serverName;		// The name of the server, for connection
        private bool questionsbyTime = false;
        private bool questionsbyEvent = false;
        private bool loggingInSD = false;
        private bool itemsPermanent = false;
        private bool displayAwareness = false;
        private bool displayAlertButton = false;
        private bool directQuestion = false;
        /// <summary>
        /// Default used when CB.ini has no _LAPSE_BTW_QUESTIONS entry; the file value is read in
        /// the same milliseconds, so "1800000" means thirty minutes.
        /// </summary>
        private int _LAPSE_BTW_QUESTIONS = _HOUR;
        private int _LAPSE_BTW_EVENT_QUESTION=_MINUTE;
        /// <summary>
        /// Both paths depend on the process working directory, so starting the program from another
        /// folder changes which files are read.
        /// </summary>
        public string filename = Environment.CurrentDirectory + "\\questions.txt";
        private string iniFilename = Environment.CurrentDirectory + "\\CB.ini";

		private bool					deliberateStop;	// Indicates whether the model should attempt to reconnect

		private Owner					owner;
		private Hashtable				places;
		private Hashtable				people;
        private Subscription placesChanged;      // Keep track of places
        private Subscription peopleChanged;      // Keep track of people
        private Subscription iniCBSub;
        private string keyDataLog;

		/// <summary>
		/// Indicates the Community Bits Model Main Model server has stopped.
		/// </summary>
		public event EventHandler Stopped;
		/// <summary>
		/// Indicates the Community Bits Model Main Model server has started.
		/// </summary>
		public event EventHandler Started;

		/// <summary>
		/// Indicates a new Place was added to the known list.
		/// </summary>
		public event PlaceEventHandler PlaceAdded;
		/// <summary>
		/// Indicates a Place was removed from the known list.
		/// </summary>
		public event PlaceEventHandler PlaceRemoved;

		/// <summary>
		/// Indicates a new Person was added to the known list.
		/// </summary>
		public event PersonEventHandler PersonAdded;
		/// <summary>
		/// Indicates a Person was removed from the known list.
		/// </summary>
		public event PersonEventHandler PersonRemoved;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

		public MainModel(System.ComponentModel.IContainer container) : this() {
			container.Add(this);
		}

		public MainModel() {
			InitializeComponent();

			// The dictionary is created and its events are wired before the settings file is read,
			// so a missing CB.ini throws from the constructor after this wiring is done.
			sd = new SharedDictionary();
			sd.SynchronizingObject = this.SynchronizingObject;
			sd.Opened += new System.EventHandler(sd_Opened);
			sd.Disconnected += new DisconnectedEventHandler(sd_Disconnected);
            InitializeVariables();
		}


        /// <summary>
        /// Reads key=value lines from CB.ini into the settings fields; any key that is absent falls
        /// back to the default in its else branch.
        /// </summary>
        private void InitializeVariables(){
            string value, key, line;
            Hashtable tablevars=new Hashtable();
            // The reader is opened outside the try, so a missing or locked CB.ini throws from the
            // constructor instead of leaving the defaults in place; the reader is closed once read.
            System.IO.StreamReader streaminifile=new System.IO.StreamReader(this.iniFilename);
            
            try{
                while((line=streaminifile.ReadLine())!=null){
                    // A line must have '=' after its first character; a line starting with '=' or
                    // without one is skipped.
                    if(line.IndexOf("=")>0){
                        key=line.Split('=')[0];
                        // Only the text between the first and second '=' is kept, so "a=b=c"
                        // stores "b".
                        value=line.Split('=')[1];
                        // When a key appears more than once, the first occurrence wins.
                        if(!tablevars.Contains(key)){tablevars.Add(key, value);}                                        
                    }
                }    
            } catch(Exception){

            }
            streaminifile.Close();
            
            // Check if display questions by time
            if(tablevars.Contains("questionsbyTime")){
              // Convert.ToBoolean accepts only "True" or "False" in any case, with surrounding
              // spaces allowed; any other text throws FormatException, and nothing catches it
              // here.
              questionsbyTime=Convert.ToBoolean(tablevars["questionsbyTime"].ToString());  
            }
            else{
              questionsbyTime=false;   
            }
            // Check if display questions by event
            if(tablevars.Contains("questionsbyEvent")){
              questionsbyEvent=Convert.ToBoolean(tablevars["questionsbyEvent"].ToString());  
            }
            else{
              questionsbyEvent=false;   
            }
            // Check if the data log is logging 
            if(tablevars.Contains("loggingInSD")){
              loggingInSD=Convert.ToBoolean(tablevars["loggingInSD"].ToString());  
            }
            else{
              loggingInSD=false;   
            }
            // Check if items remain permanently
            if(tablevars.Contains("itemsPermanent")){
              itemsPermanent=Convert.ToBoolean(tablevars["itemsPermanent"].ToString());  
            }
            else{
              itemsPermanent=false;   
            }
            // Check if user is questiones directly
            if(tablevars.Contains("directQuestion")){
              directQuestion=Convert.ToBoolean(tablevars["directQuestion"].ToString());  
            }
            else{
              directQuestion=false;   
            }
            // Check if the display alert button
            if(tablevars.Contains("displayAlertButton")){
              displayAlertButton=Convert.ToBoolean(tablevars["displayAlertButton"].ToString());  
            }
            else{
              displayAlertButton=false;   
            }
            // Check if the display Awareness button
            if(tablevars.Contains("displayAwareness")){
              displayAwareness=Convert.ToBoolean(tablevars["displayAwareness"].ToString());  
            }
            else{
              displayAwareness=false;   
            }
            // Lapse between questions
            if(tablevars.Contains("_LAPSE_BTW_QUESTIONS")){
              // Spaces around the number are allowed, but a value that is not an integer or does
              // not fit in Int32 throws from the constructor.
              _LAPSE_BTW_QUESTIONS=Convert.ToInt32(tablevars["_LAPSE_BTW_QUESTIONS"].ToString());  
            }
            else{
              _LAPSE_BTW_QUESTIONS=_HOUR;   
            }
            // Lapse for delivering the questions after the conditions met
            if(tablevars.Contains("_LAPSE_BTW_EVENT_QUESTION")){
              _LAPSE_BTW_EVENT_QUESTION=Convert.ToInt32(tablevars["_LAPSE_BTW_EVENT_QUESTION"].ToString());  
            }
            else{
              _LAPSE_BTW_EVENT_QUESTION=_MINUTE;   
            }            
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
        protected override void Dispose( bool disposing ) {
            if( disposing && components != null ){
                components.Dispose();
            }
			base.Dispose (disposing);
        }

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.components=new System.ComponentModel.Container();
        }
		#endregion

        /// <summary>
        /// An object used to marshal events to a particular thread.  Normally it is set to the
        /// form that is hosting SharedDictionary; its purpose it to ensure that synchronization
        /// is handled automatically.  If your app doesn't have a GUI, you can create a hidden
        /// form to serve as the SynchronizingObject.
        /// </summary>
        [System.ComponentModel.DescriptionAttribute("The object used to synchronise events.")]
        [System.ComponentModel.DefaultValue(null)]
        public ISynchronizeInvoke SynchronizingObject {
            get {
                // At design time the host form becomes the synchronizing object, so the designer
                // shows a default without extra setup.
                if (DesignMode && sd.SynchronizingObject == null) {
                    System.ComponentModel.Design.IDesignerHost host = (System.ComponentModel.Design.IDesignerHost)GetService(typeof(System.ComponentModel.Design.IDesignerHost));
                    if (host != null) {
                        sd.SynchronizingObject = host.RootComponent as ISynchronizeInvoke;
                    }
                }
                return sd.SynchronizingObject;    
            }
            set { sd.SynchronizingObject = value; }
        }
        #region Properties 
        public int getLapseBtwQuestions{
            get{
                return this._LAPSE_BTW_QUESTIONS;
            }
        }
        public int getLapseBtwEventQuestion{
            get{
                return this._LAPSE_BTW_EVENT_QUESTION;
            }
        }
        public bool isItemsPermanent{
            get{
                return this.itemsPermanent;
            }
        }
        public bool isDirectQuestions{
            get{
                return this.directQuestion;
            }
        }
        public bool isDisplayAwareness{
            get{
                return this.displayAwareness;
            }
        }
        public bool isTimeQuestions{
            get{
                return this.questionsbyTime;
            }
        }
        public bool isLogSD{
            get{
                return this.loggingInSD;
            }
        }
        public bool isEventQuestions{
            get{
                return this.questionsbyEvent;
            }
        }
        public string getExperimenter{
            get{
                return _EXPERIMENTER;
            }
        }
        public bool ContactsMode {
            get { 
                return contactsMode;
            }
        }

        public ICollection ItemTypes {
            get {
                // Uses owner, which stays null until sd_Opened has run, so this is only meaningful
                // after the connection is open.
                return ItemFactory.GetItemFactory(sd, owner).GetItemTypeNames();
            }
        }
        #endregion

        /// <summary>
        /// Writes a new place under a fresh GUID key, a random base colour, a Chat item, and, when
        /// questions are on, a DataLog item whose key is stored under /datalogid.
        /// </summary>
        public void CreatePlace(string placeName) {
            string placeKey = "/places/" + Guid.NewGuid().ToString();
            string path;

            // The place value is written before its child items; subscribers on "/places/?" see
            // the place before its items are added.
            sd[placeKey] = placeName;

            path = placeKey + "/items/" + Guid.NewGuid().ToString();
            ColourGenerator.ColourGenerator gen = new ColourGenerator.ColourGenerator();
            Map map = new Map();
            // Colour channels are stored as ints in a Map so other clients can read them without
            // the Color type.
            map["red"] = (int) gen.BaseColour.R;
            map["green"] = (int) gen.BaseColour.G;
            map["blue"] = (int) gen.BaseColour.B;
            sd[placeKey + "/colour"] = map;

            map = new Map();
            map["type"] = "Chat";
            // Owner is the place key rather than a user key, so Stop, which deletes only the
            // user's own items, leaves these items alone.
            map["owner"] = placeKey;
            map["place"] = placeKey;
            sd[path] = map;

            // If the experiment has DataLog. Then create a DataLog Item
            if (this.isEventQuestions || this.isTimeQuestions)
            {
                // keyDataLog holds the key of the last place created; each call overwrites it.
                keyDataLog = placeKey + "/items/" + Guid.NewGuid().ToString();

                map = new Map();
                map["type"] = "DataLog";
                map["owner"] = placeKey;
                map["place"] = placeKey;
                sd[keyDataLog] = map;
            }
            if (this.isEventQuestions || this.isTimeQuestions)
            {
                // Stored as a separate key so clients can find the log item without scanning the
                // place's items.
                path = placeKey + "/datalogid";
                sd[path] = keyDataLog;
            }
        }
		public Owner Owner {
			get { 
				return owner;
			}
		}

		public ICollection Places  {
			get {
				// places is created in sd_Opened; reading this before the connection opens throws
				// NullReferenceException.
				return places.Values;
			}
		}

		public Place GetPlace(string key) {
			return (Place) places[key];
		}

		public Person GetPerson(string key) {
			return (Person) people[key];
		}

		protected virtual void OnStarted(EventArgs e) {
			if ( Started != null ) { 
				Started(this, e); 
			}
		}

		protected virtual void OnStopped(EventArgs e) {
			if ( Stopped != null ) { 
				Stopped(this, e); 
			}
		}

		protected virtual void OnPlaceAdded(PlaceEventArgs e) {
			if ( PlaceAdded != null ) { 
				PlaceAdded(this, e); 
			}
		}

		protected virtual void OnPlaceRemoved(PlaceEventArgs e) {
			if ( PlaceRemoved != null ) { 
				PlaceRemoved(this, e); 
			}
		}

		protected virtual void OnPersonAdded(PersonEventArgs e) {
			if ( PersonAdded != null ) { 
				PersonAdded(this, e); 
			}
		}

		protected virtual void OnPersonRemoved(PersonEventArgs e) {
			if ( PersonRemoved != null ) { 
				PersonRemoved(this, e); 
			}
		}

		/// <summary>
		/// The user must log in to CB by entering their email ID and nickname.
		/// </summary>
		/// <returns>DialogResult indicates OK or Cancel, if the user pressed cancel or closed the window, 
		/// then they did not want to log into CB.</returns>
		public DialogResult PromptForLogin() {
			loginForm = new PromptForLoginForm();
			// Start() reads the name, email and server from this form, so this must be called
			// first or Start fails on a null loginForm.
			return loginForm.ShowDialog();
		}

		public void Start() {
            // Controlling the Experiment is starting
            deliberateStop = false;

            // Open SD to start communicating. The response will trigger callback.
			ownerName = loginForm.DisplayName;
			ownerEmail = loginForm.Email;

            // Initialize only if conection to a different server is required
			if (sd.Url != loginForm.ServerName)
			{
				// The Url is assigned only when it changes, so reconnecting to the same server
				// keeps the current setting.
				sd.Url = loginForm.ServerName;
			}

			sd.Open();

            // CB.ini will determine the experiment behaviour including
            // time and event, enables and diables, specific features, etc.
            iniCBSub=new Subscription();
            iniCBSub.BeginInit();
            iniCBSub.SubscriptionChanged+=new SubscriptionChangedEventHandler(this.iniCBSub_SubscriptionChanged);
            iniCBSub.Pattern = "/inicb";
            iniCBSub.Dictionary = sd;
            iniCBSub.Enabled = true;
            iniCBSub.EndInit();
		}

        // Overload of Start to connect to a given shared dictionary server.
        // The server name structure is tcp://machinename:servername 
		public void Start(string ownerName, string ownerEmail, string serverMachine, string serverName) {
            // Controlling the Experiment is starting, so a later drop is retried again
            deliberateStop = false;

			this.ownerName = ownerName;
			this.ownerEmail = ownerEmail;
			this.serverName = "tcp://" + serverMachine + ":" + serverName;
            // Initialize only if conection to a different server is required
            if (sd.Url != this.serverName)
            {
                sd.Url = this.serverName;
            }

			sd.Open();

            iniCBSub=new Subscription();
            iniCBSub.BeginInit();
            iniCBSub.SubscriptionChanged+=new SubscriptionChangedEventHandler(this.iniCBSub_SubscriptionChanged);
            iniCBSub.Pattern = "/inicb";
            iniCBSub.Dictionary = sd;
            iniCBSub.Enabled = true;
            iniCBSub.EndInit();
		}

        // Stop the SD
		public void Stop() {
            // Set before the items are deleted and the connection closes, so sd_Disconnected
            // treats the close as deliberate and does not retry.
            deliberateStop=true;
            ArrayList itemsToDelete=new ArrayList();    
            bool condition=true;
            // Iterates through all the places
            foreach (Place p in Places){
                // Iterates through each of the items in unit
                foreach (CbModel.Item i in p.Items){
                    condition=true;
                    // Condition of permanent in experiment vs. delete with user exit
                    if (i.Owner==owner){
                        // When items are permanent, Chat, Web Page and Sticky items survive the
                        // user's exit; items of any other type are still deleted.
                        if(this.isItemsPermanent){
                            switch(i.Type){
                                case "Chat": condition=false;break;
                                case "Web Page": condition=false;break;
                                case "Sticky": condition=false;break;
                                default: condition=true;break;
                            }
                        }
                        if(condition==true){
                            i.Delete();
                            condition=true;
                        }
                    }
                }
            }
            
            // itemsToDelete is never filled, so this loop has nothing to delete.
            foreach(CbModel.Item i in itemsToDelete){
                i.Delete();
            }
            
            // After all other items have been deleted then close SD connection
			sd.Close();
		}

        // Populate local hashtable for places and people
        private void sd_Opened(object sender, EventArgs e) {
			// New tables on every open, so after a reconnect the places and people are rebuilt
			// from subscription notices.
			places = new Hashtable();
			people = new Hashtable();
			
            // Create a person object for a conected user
            owner = new Owner(sd, this, ownerEmail, ownerName);
            // An event is needed to monitor the interaction from the part of 
            // the PCM user
            owner.Activated += new PersonEventHandler(owner_Activated);
            // Reacts if PCM user is unsubscribed from a place
            owner.UnsubscribedPlace += new PlaceEventHandler(owner_UnsubscribedPlace);
            owner.SubscribedPlace += new PlaceEventHandler(owner_SubscribedPlace);
            // The place and people subscriptions start only after the owner activates, in
            // owner_Activated.
            owner.Activate();
		}

		public ICollection People {
			get {
				return people.Values;
			}
		}

        // Stores the experiment properties read from CB.ini in the SD
        private void iniCBSub_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e){
            // Will store these properties only if they where not already set. 
            if(!sd.Contains("/inicb")){
                Map map=new Map();
                map["displayAlertButton"]=displayAlertButton.ToString();
                map["displayAwareness"]=displayAwareness.ToString();
                map["questionsbyEvent"]=questionsbyEvent.ToString();
                map["loggingInSD"]=loggingInSD.ToString();
                sd["/inicb"]=map;
            }
        }

        private void placesChanged_Notified(object sender, SubscriptionEventArgs e) {
			if ( e.Reason == SubscriptionNotification.Added ) {
				// Create a Place object for the notified place.
				Place p = new Place(sd, this, e.Path, (string) e.Value);
				// The Place object is built before the duplicate check, so a repeated notice
				// creates an object that is then thrown away.
				if (!places.Contains(e.Path)) {
					// Add to our store of places.
					places.Add(e.Path, p);
					OnPlaceAdded(new PlaceEventArgs(p));
				}
			} else if ( SubscriptionNotification.Removed == e.Reason ) {
				// Find place in places
				Place p = (Place) places[e.Path];
				// Delete it.
				places.Remove(e.Path);
				OnPlaceRemoved(new PlaceEventArgs(p));
			}
		}

        private void peopleChanged_Notified(object sender, SubscriptionEventArgs e) {
			if ( e.Reason == SubscriptionNotification.Added ) {
				// Create a Person object for the notified person.
				Person p = new Person(sd, this, e.Path);
				p.Activated += new PersonEventHandler(p_Activated);
				// The person is added to people only once p_Activated fires, not at this notice.
				p.Activate();
			} else {
				// Check to see what was happened.
				if ( SubscriptionNotification.Removed == e.Reason ) {
					// Find person in people
					Person p = (Person) people[e.Path];
					people.Remove(e.Path);
					OnPersonRemoved(new PersonEventArgs(p));
				}
			}
		}

        private void owner_Activated(object sender, PersonEventArgs e) {
            // Started is raised before the place and people subscriptions exist, so handlers see
            // empty Places and People.
            OnStarted(EventArgs.Empty);

            placesChanged = new Subscription();
            placesChanged.BeginInit();
            placesChanged.Notified += new SubscriptionEventHandler(placesChanged_Notified);
            // "?" matches one path level, so place children such as /colour or /items are not
            // reported here.
            placesChanged.Pattern = "/places/?";
            placesChanged.SubscriptionChanged += new SubscriptionChangedEventHandler(placesChanged_SubscriptionChanged);
            placesChanged.Enabled = true;
            placesChanged.Dictionary = sd;
            placesChanged.EndInit();

            peopleChanged = new Subscription();
            peopleChanged.BeginInit();
            peopleChanged.Notified += new SubscriptionEventHandler(peopleChanged_Notified);
            peopleChanged.Pattern = "/users/?";
            peopleChanged.Enabled = true;
            peopleChanged.Dictionary = sd;
            peopleChanged.EndInit();
		}

		// The joined place is the active one, whose items follow the dictionary, so Stop also
		// reaches the items made after the place arrived.
		private void owner_SubscribedPlace(object sender, PlaceEventArgs e) {
			if (places.Contains(e.Place.Key)) {
				places[e.Place.Key] = e.Place;
			}
		}

		private void owner_UnsubscribedPlace(object sender, PlaceEventArgs e) {
			e.Place.DeActivate();
		}

		private void p_Activated(object sender, PersonEventArgs e) {
			// A person who activates again, for example after a later subscription change, is not
			// added twice.
			if (!people.Contains(e.Person.Key)) {
				people.Add(e.Person.Key, e.Person);
				OnPersonAdded(e);
			}
		}

		private void placesChanged_SubscriptionChanged(object sender, SubscriptionChangedEventArgs e) {

		}

        // The sd is disconnected; reconnect unless the stop was deliberate
        private void sd_Disconnected(object sender, DisconnectedEventArgs e) {
            // Removes every key this client wrote, so another client does not see stale entries
            // for it.
            sd.Remove("*");
			OnStopped(EventArgs.Empty);
            
            if (!deliberateStop) {
                // Only an unexpected drop is retried, once with a 5000 ms timeout, and the
                // Troubleshooter is shown.
                e.RetryCount = 1;
                e.RetryTimeout = 5000;
                Troubleshooter.Show(sd, e);
            }
        }
	}
}
