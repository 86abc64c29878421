namespace DesktopItem {
	/// <summary>
	/// Summary description for Desktop.
	/// </summary>
	/// 
	using System;
	using System.IO;
	using System.Drawing;
	using System.Drawing.Imaging;
	using SideItem;
	using GroupLab.Networking;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;
	using Collabrary;
	using DesktopLib;

	[ItemName( "Screen Sharing" )]
	public class Desktop : IItem {				
		private SharedDictionary sd;
		private string key;
		private string currentUserKey;
		private Subscription masterOffSub;
		private Subscription bigImgSub;
		private Subscription bigImgRequestSub;
		private Subscription thumbnailSub;
		private Subscription lastUpdatedSub;
		private Subscription pointingSub;
		private Subscription pointerSub;
		private Subscription permissionSub;
		private Subscription grantedSub;
		private Subscription stopRemoteSub;
		private Subscription chatItemSub;
		private Subscription imageDescSub;
		private Subscription imgErrMsgSub;
		private Subscription statusSub;

		private string masterOffPath;
		private string bigImgPath;
		private string bigImgRequestPath;
		private string thumbnailPath;
		private string lastUpdatedPath;
		private string autoUpdatePath;
		private string maxZoomPath;
		private string updateRatePath;
		private string pointingPath;
		private string pointerPath;
		private string stopRemotePath;
		private string chatItemPath;
		private string imageDescPath;
		private string permissionPath;
		private string grantedPath;
		private string imgErrMsgPath;
		private string distortionPath;
		private string clarityPath;
		private string idleStatusPath;
		private string maxZoomPercentPath;

		Separate separate;
		SlaveSeparate slaveSeparate;
		System.Collections.ArrayList transients;		
		Tile tile;
		private string ownerName;
		ColourGenerator.ColourGenerator colour;
		private bool master;

		private IntPtr activeHandle;
		private Collabrary.PNG pngObj;
		private WINDOWSHOOKERLib.HookManager hookManager;		
		
		private PresenceItem.IdleInputTracker idle;

		#region Auto Update Mode Variables
		Subscription autoUpdateSub;
		Subscription updateRateSub;
		Subscription maxZoomPercentSub;
		private int zoomLevelPercent;		
		Timer updateTimer;		
		DesktopLib.RegionCapture rc;		
		DesktopLib.WindowCapture wc;
		DesktopLib.WindowCapture awc;
		private CaptureMethod captureMethod;
		private Photo imagePhoto;
		private Photo thumbnailPhoto;
		private Photo bigPhoto;			
		private DateTime lastUpdated;		
		private int requests;
		private int updateInterval;
		#endregion

		#region Remote Pointing Variables
		private RemotePointing rp;
		private Telepointer telepointer;
		private string chatKey;
		private Subscription chatMsgSub;
		private Subscription chatSub;
		private bool waitingForPermission;		
		private Timer RPrequestTimer;
		#endregion

		#region Constants
		static readonly Size EST_TRANSIENT_SIZE = new System.Drawing.Size( 128, 128 );
		static readonly Size EST_SEPARATE_SIZE = new System.Drawing.Size( 436, 325 );		
		internal static readonly Size SEPARATE_CANVAS_SIZE = new Size( 384, 300 );		
		static readonly int AUTO_UPDATE_WARNING_TIME = 3000;
		#endregion

		private ChangeEventHandler itemChanged;
		private EventHandler imageChanged;
		private EventHandler idleStatusChanged;

		public void StartItem( SharedDictionary sd, string path, bool master, string currentUserKey ) {
			this.sd = sd;			
			key = path;
			this.currentUserKey = currentUserKey;
			this.master = master;
			transients = new System.Collections.ArrayList();
			pngObj = new PNGClass();
			hookManager = new WINDOWSHOOKERLib.HookManager();
			hookManager.MouseDown += new WINDOWSHOOKERLib.HookMouseDownEventHandler( hookManager_MouseDown );
			telepointer = new Telepointer();
			UpdateTimer = new Timer();
			UpdateTimer.Tick += new EventHandler( UpdateTimer_Tick );
			// The item's Map must hold "owner" and "place" keys. Everything below builds its paths
			// from them.
			string ownerKey = ((Map)this.sd[key])["owner"] as string;
			string place = ((Map)this.sd[key])["place"] as string;

			masterOffPath = ownerKey + "/online";
			ownerName = (string)this.sd[ownerKey];

			bigImgPath = key + "/desktopbig";
			bigImgRequestPath = key + "/desktoprequestbig";
			thumbnailPath = key + "/desktopsmall";			
			lastUpdatedPath = key + "/lastupdated";
			pointingPath = key + "/desktoppointing";
			pointerPath = key + "/desktoppointer";

			// Auto-update, zoom, rate, distortion and clarity settings are keyed by place and
			// owner, not by item. All desktop items that one owner has in one place therefore
			// share these settings.
			autoUpdatePath = place + "/" + ownerKey + "/desktop_autoupdate";
			maxZoomPath = place + "/" + ownerKey + "/desktop_maxzoom";
			maxZoomPercentPath = place + "/" + ownerKey + "/desktop_maxpercent";
			updateRatePath = place + "/" + ownerKey + "/desktop_updaterate";
			stopRemotePath = key + "/stopremote";
			chatItemPath = key + "/chatitem";
			permissionPath = key + "/permission";
			grantedPath = key + "/granted";
			imageDescPath = key + "/desc";
			imgErrMsgPath = key + "/imgerrmsg";
			distortionPath = place + "/" + ownerKey + "/desktop_distortion";
			clarityPath = PlaceKey + "/" + ownerKey + "/desktop_clarity";
			idleStatusPath = key + "/idlestatus";			

			// The place must define a colour Map with int entries red, green and blue. Otherwise
			// this line throws and the item does not start.
			Map colourMap = this.sd[(((Map)this.sd[key])["place"]) + "/colour"] as Map;
			colour = new ColourGenerator.ColourGenerator( System.Drawing.Color.FromArgb( (int)colourMap["red"], (int)colourMap["green"], (int)colourMap["blue"] ) );

			if ( IsMaster() ) {
				rc = new DesktopLib.RegionCapture();
				this.ImageDescription = rc.Description;
				wc = null;
				awc = null;
				captureMethod = CaptureMethod.Region;
			}

			imageDescSub = new Subscription();
			imageDescSub.BeginInit();
			imageDescSub.Dictionary = this.sd;
			imageDescSub.Pattern = imageDescPath;
			imageDescSub.EndInit();

			bigImgRequestSub = new Subscription();
			bigImgRequestSub.BeginInit();
			bigImgRequestSub.Dictionary = this.sd;
			bigImgRequestSub.Pattern = bigImgRequestPath;
			bigImgRequestSub.EndInit();

			maxZoomPercentSub = new Subscription();
			maxZoomPercentSub.BeginInit();
			maxZoomPercentSub.Dictionary = this.sd;
			maxZoomPercentSub.Pattern = maxZoomPercentPath;
			maxZoomPercentSub.Notified += new SubscriptionEventHandler( maxZoomPercentSub_Notified );
			maxZoomPercentSub.EndInit();

			updateRateSub = new Subscription();
			updateRateSub.BeginInit();
			updateRateSub.Dictionary = this.sd;
			updateRateSub.Pattern = updateRatePath;
			updateRateSub.Notified += new SubscriptionEventHandler( updateRateSub_Notified );
			updateRateSub.EndInit();

			pointingSub = new Subscription();
			pointingSub.BeginInit();
			pointingSub.Dictionary = this.sd;
			pointingSub.Pattern = pointingPath;
			pointingSub.EndInit();

			pointerSub = new Subscription();
			pointerSub.BeginInit();
			pointerSub.Dictionary = this.sd;
			pointerSub.Pattern = pointerPath;
			pointerSub.EndInit(); 

			chatItemSub = new Subscription();
			chatItemSub.BeginInit();
			chatItemSub.Dictionary = this.sd;
			chatItemSub.Pattern = chatItemPath;
			chatItemSub.Notified += new SubscriptionEventHandler( chatItemSub_Notified );
			chatItemSub.EndInit();  
			
			statusSub = new Subscription();
			statusSub.BeginInit();
			statusSub.Dictionary = this.sd;
			statusSub.Pattern = idleStatusPath;
			statusSub.Notified += new SubscriptionEventHandler( statusSub_Notified );
			statusSub.EndInit();  
			
			if ( master ) {
				// Defaults are written only if absent, so settings stored under the place and
				// owner survive restarts. A Clarity below 0 means no distortion is applied.
				if ( !this.sd.Contains( clarityPath ) ) {
					this.sd[clarityPath] = -1.0f;
					this.sd[distortionPath] = PhotoDistortStyle.Square;
				}				
				// The first image is grabbed and published before the request and pointing
				// handlers are attached, so viewers have a thumbnail as soon as the item starts.
				GrabImage();
				this.sd[thumbnailPath] = pngObj.Compress( thumbnailPhoto );
				this.sd[lastUpdatedPath] = lastUpdated;
				// The request count is reset to 0 on every start. Any requests left from an
				// earlier session are dropped.
				this.sd[bigImgRequestPath] = 0;
				this.sd[chatItemPath] = null;
				this.sd[stopRemotePath] = null;
				this.sd[imageDescPath] = ImageDescription;
				// The three auto-update settings are seeded together, keyed only on
				// autoUpdatePath. If that key exists without the others, the getters below would
				// fail on the cast.
				if ( !this.sd.Contains( autoUpdatePath ) ) {
					this.sd[autoUpdatePath] = true;
					this.sd[maxZoomPath] = 5;
					this.sd[updateRatePath] = 6;
				}
				if ( !this.sd.Contains( maxZoomPercentPath ) )
					this.sd[maxZoomPercentPath] = 75;
				bigImgRequestSub.Notified += new SubscriptionEventHandler( bigImgRequestSub_Notified );
				pointingSub.Notified += new SubscriptionEventHandler( pointingSub_Notified );
				pointerSub.Notified += new SubscriptionEventHandler( pointerSub_Notified );
				if ( AutoUpdate ) {
					// UpdateRate is multiplied by 10000, not 1000. The default rate of 6 therefore
					// gives 60000 ms (one minute), not six seconds. The timer first waits through
					// the interval less the warning time, so that the warning tick comes next.
					UpdateInterval = UpdateRate * 10000;
					// If UpdateRate * 10000 is 3000 or less, this interval is zero or negative,
					// and setting it on a Windows Forms Timer throws.
					UpdateTimer.Interval = UpdateInterval - AUTO_UPDATE_WARNING_TIME;
					UpdateTimer.Start();
				}
				
				permissionSub = new Subscription();
				permissionSub.BeginInit();
				permissionSub.Dictionary = this.sd;
				permissionSub.Pattern = permissionPath;
				permissionSub.Notified += new SubscriptionEventHandler( permissionSub_Notified );
				permissionSub.EndInit();
				// The .nostore flag is set on the request path. Per its name, this keeps it from
				// being stored, so a stale request is not replayed when the item restarts.
				this.sd[permissionPath + "/.nostore"] = true;

				// The arguments are passed as they stand. The IdleStatusChanged comment says the
				// idle timeout is 5 minutes, which matches 300000 ms.
				idle = new PresenceItem.IdleInputTracker( 1000, 300000 );				
				idle.InputIdle += new EventHandler( idle_InputIdle );
				idle.InputActive += new EventHandler( idle_InputActive );
				
			}
			else {
				masterOffSub = new Subscription();
				masterOffSub.BeginInit();
				masterOffSub.Dictionary = this.sd;
				masterOffSub.Pattern = masterOffPath;
				masterOffSub.Notified += new SubscriptionEventHandler( masterOffSub_Notified );
				masterOffSub.EndInit();

				bigImgSub = new Subscription();
				bigImgSub.BeginInit();
				bigImgSub.Dictionary = this.sd;
				bigImgSub.Pattern = bigImgPath;
				bigImgSub.EndInit();

				thumbnailSub = new Subscription();
				thumbnailSub.BeginInit();
				thumbnailSub.Dictionary = this.sd;
				thumbnailSub.Pattern = thumbnailPath;
				thumbnailSub.Notified += new SubscriptionEventHandler( thumbnailSub_Notified );
				thumbnailSub.EndInit();
				
				imgErrMsgSub = new Subscription();
				imgErrMsgSub.BeginInit();
				imgErrMsgSub.Dictionary = this.sd;
				imgErrMsgSub.Pattern = imgErrMsgPath;
				imgErrMsgSub.Notified += new SubscriptionEventHandler( imgErrMsgSub_Notified );
				imgErrMsgSub.EndInit();

				lastUpdatedSub = new Subscription();
				lastUpdatedSub.BeginInit();
				lastUpdatedSub.Dictionary = this.sd;
				lastUpdatedSub.Pattern = lastUpdatedPath;
				lastUpdatedSub.Notified += new SubscriptionEventHandler( lastUpdatedSub_Notified );
				lastUpdatedSub.EndInit();

				autoUpdateSub = new Subscription();
				autoUpdateSub.BeginInit();
				autoUpdateSub.Dictionary = this.sd;
				autoUpdateSub.Pattern = autoUpdatePath;
				autoUpdateSub.Notified += new SubscriptionEventHandler( autoUpdateSub_Notified );
				autoUpdateSub.EndInit();

				stopRemoteSub = new Subscription();
				stopRemoteSub.BeginInit();
				stopRemoteSub.Dictionary = this.sd;
				stopRemoteSub.Pattern = stopRemotePath;
				stopRemoteSub.Notified += new SubscriptionEventHandler( stopRemoteSub_Notified );
				stopRemoteSub.EndInit();

				grantedSub = new Subscription();
				grantedSub.BeginInit();
				grantedSub.Dictionary = this.sd;
				grantedSub.Pattern = grantedPath;
				grantedSub.Notified += new SubscriptionEventHandler( grantedSub_Notified );
				grantedSub.EndInit();
				// Same flag for the owner's answer, so an old grant or refusal is not seen as a
				// fresh reply.
				this.sd[grantedPath + "/.nostore"] = true;
			}
			tile = new Tile( this );
		}

		public void StopItem() {
			// The hook is stopped for both roles, so hookManager must exist for viewers too.
			StopWindowsMouseHook();
			// A new delegate with the same target and method removes the original subscription,
			// because delegates compare by target and method. Every handler goes, so no later
			// notification reaches the disposed tile.
			maxZoomPercentSub.Notified -= new SubscriptionEventHandler( maxZoomPercentSub_Notified );
			updateRateSub.Notified -= new SubscriptionEventHandler( updateRateSub_Notified );
			chatItemSub.Notified -= new SubscriptionEventHandler( chatItemSub_Notified );
			statusSub.Notified -= new SubscriptionEventHandler( statusSub_Notified );
			if ( !master ) {
				thumbnailSub.Notified -= new SubscriptionEventHandler( thumbnailSub_Notified );				
				lastUpdatedSub.Notified -= new SubscriptionEventHandler( lastUpdatedSub_Notified );
				grantedSub.Notified -= new SubscriptionEventHandler( grantedSub_Notified );				
				masterOffSub.Notified -= new SubscriptionEventHandler( masterOffSub_Notified );								
				imgErrMsgSub.Notified -= new SubscriptionEventHandler( imgErrMsgSub_Notified );
				autoUpdateSub.Notified -= new SubscriptionEventHandler( autoUpdateSub_Notified );
				stopRemoteSub.Notified -= new SubscriptionEventHandler( stopRemoteSub_Notified );
			}
			else {
				permissionSub.Notified -= new SubscriptionEventHandler( permissionSub_Notified );
				bigImgRequestSub.Notified -= new SubscriptionEventHandler( bigImgRequestSub_Notified );
				pointingSub.Notified -= new SubscriptionEventHandler( pointingSub_Notified );
				pointerSub.Notified -= new SubscriptionEventHandler( pointerSub_Notified );
				UpdateTimer.Stop();
                idle.InputIdle -= new EventHandler( idle_InputIdle );
                idle.InputActive -= new EventHandler( idle_InputActive );
				idle.Enabled = false;
			}				
			if ( tile != null ) tile.Dispose();	
			if ( transients != null) transients = null;
			if ( separate != null ) {
				separate.Close();
				separate = null;
			}
			if ( slaveSeparate != null ) {
				slaveSeparate.Close();
				slaveSeparate = null;
			}
			if ( RP != null ) RP.Close();
			if ( master && rc != null ) rc.Dispose();			
		}

		public Control GetTile( int focus ) {
			tile.UserFocus = focus;			
			return tile;
		}

		/// <summary>
		/// Return the transient focus item of user specified width and height.
		/// </summary>
		/// <param name="size">The size</param>
		/// <returns>The transient focus item of user specified width and height.</returns>
		public Control GetTransientFocus( Size size ) {
			Transient t = new Transient( this );
			t.Disposed += new EventHandler( t_Disposed );
			transients.Add( t );
			return t;
		}

		/// <summary>
		/// Separates the item.
		/// </summary>
		public void SeparateItem() {
			if ( IsMaster() ) {
				if ( separate == null ) {
					separate = new Separate( this );	
					separate.Closed += new EventHandler( separate_Closed );
					separate.Show();
				}
			}
			else {
				if ( slaveSeparate == null ) {
					slaveSeparate = new SlaveSeparate( this );
					slaveSeparate.Closed += new EventHandler( separate_Closed );
					slaveSeparate.Show();
				}
			}
		}
		#region Events
		// Raised when there is a change in the Item that SideItemTarget.cs should know about (such as a new image being set).
		public event ChangeEventHandler ItemChanged {
				add {
					lock ( this ) {
						itemChanged += value;
					}
				}

				remove {
					lock ( this ) {
						itemChanged -= value;
					}
				}
		}

		// This method raises the ItemChanged event.
		private void OnItemChanged( ChangeEventArgs e ) {
			if ( itemChanged != null )
				itemChanged( this, e );
		}				

		// Fires an image changed upon a notification of a change in the thumbnail image. This informs
		// Desktop Tile uses without auto update enabled what thumbnail size image to grab.
		private void thumbnailSub_Notified( object sender, SubscriptionEventArgs e ) {
			if ( e.Reason != SubscriptionNotification.Removed )
				OnImageChanged( EventArgs.Empty );
		}

		// Fires an image changed upon a notification of a change in the time the thumbnail image was
		// last updated. This informs Slave Desktop Tile users of a change in thumbnail image.
		private void lastUpdatedSub_Notified( object sender, SubscriptionEventArgs e ) {
			if ( e.Reason != SubscriptionNotification.Removed )
				OnImageChanged( EventArgs.Empty );
		}	

		private void t_Disposed( object sender, EventArgs e ) {
			// Assigning to sender only clears the local parameter. The list removal above is what
			// drops the reference. A transient disposed after StopItem finds no list.
			if ( transients != null )
				transients.Remove( sender );
			sender = null;				
		}
		
		private void separate_Closed( object sender, EventArgs e ) {
			if ( !IsMaster() ) {	
				// A viewer closing its separate window gives up its hold on the big image, so the
				// owner can stop publishing it.
				ReleaseBigImage();
				slaveSeparate = null;				
			}
			else
				separate = null;
		}		

		private void autoUpdateSub_Notified( object sender, SubscriptionEventArgs e ) {
		}

		// Method is called when an event is broadcasted due to a change in "desktop_maxpercent".
		private void maxZoomPercentSub_Notified( object sender, SubscriptionEventArgs e ) {	
			if ( e.Reason != SubscriptionNotification.Removed ) {
				if ( separate != null )
					separate.SetMaxZoomPercent( MaxZoomLevelPercent );
				if ( slaveSeparate != null )
					slaveSeparate.SetMaxZoomPercent( MaxZoomLevelPercent );
				if ( rp != null )
					rp.MaxZoomChanged();
			}
		}

		// Method is called when an event is broadcasted due to a change in "desktop_updaterate".
		private void updateRateSub_Notified( object sender, SubscriptionEventArgs e ) {
			if ( separate != null )
				separate.SetUpdateRate( UpdateRate );
		}
		#endregion

		#region Properties
		/// <summary>
		/// Returns the key path to the place that this item is in.
		/// </summary>
		public string PlaceKey {
			get { return ((Map)sd[key])["place"] as string; }
		}

		/// <summary>
		/// Returns the key path to the owner of this item.
		/// </summary>
		public string OwnerKey {
			get { return ((Map)sd[key])["owner"] as string; }
		}

		/// <summary>
		/// Returns the owner name.
		/// </summary>
		public string OwnerName {
			get { return ownerName; }
		}

		/// <summary>
		/// Returns the current user name.
		/// </summary>
		public string CurrentName {
			get { return (string)sd[currentUserKey]; }
		}

		/// <summary>
		/// Returns the ColourGenerator associated with this place.
		/// </summary>
		public ColourGenerator.ColourGenerator Colour {
			get { return colour; }
		}

		/// <summary>
		/// Returns the name of this place.
		/// </summary>
		public string PlaceName {		
			get {
				if ( sd != null && key != null ) {
					Map current = sd[key] as Map;	
					string placeKey = current["place"] as string;
					return sd[placeKey] as string;
				}	
				return string.Empty;
			}
		}

		/// <summary>
		/// Gets or sets whether the large image is updated continously.
		/// </summary>
		public bool AutoUpdate {
			get {				
				if ( sd != null )
					return (bool)sd[autoUpdatePath];
				return true;
			}
			set {
				sd[autoUpdatePath] = value;
			}
		}

		/// <summary>
		/// Gets the description of the item.
		/// </summary>
		public string ImageDescription {
			get {
				if ( sd != null ) {
					try {
						return (string)sd[imageDescPath];	
					}
					catch ( Exception ) {						
						return string.Empty;
					}
				}
				else
					return OwnerName + "'s Desktop";
			}
			set { 				
				sd[imageDescPath] = value; 
			}
		}

		/// <summary>
		/// Gets the zoom level applied to the large image to smoothly zoom into it over time.
		/// </summary>
		public int ZoomLevelPercent {
			get {
				return zoomLevelPercent;
			}
			set { zoomLevelPercent = value; }
		}

		/// <summary>
		/// Gets or sets the zoom level applied to the large image to smoothly zoom into it over time.
		/// </summary>
		public int MaxZoomLevel {
			get {				
				return 5;				
			}
			set {
			}
		}

		/// <summary>
		/// Gets or sets the zoom level for ZoomLevelPercent relative to the width and height of the large 
		/// image.
		/// </summary>
		public int MaxZoomLevelPercent {		
			get { 
				if ( sd != null )
					return (int)sd[maxZoomPercentPath];
				return 75;
			}
			set {				
				sd[maxZoomPercentPath] = value; 
			}
		}

		/// <summary>
		/// Gets or sets the number of seconds between automatic updates of the large image.
		/// </summary>
		public int UpdateRate {
			get {
				if ( sd != null )
					return (int)sd[updateRatePath];
				return 6;				
			}
			set { 				
				sd[updateRatePath] = value; 
			}
		}

		/// <summary>
		/// Gets or sets the RemotePointing video item, instantiated only when it exists.
		/// </summary>
		public RemotePointing RP {
			get { return rp; }
			set { rp = value; }
		}

		/// <summary>
		/// Gets the Telepointer of the RemotePointing item, instantiated only when it exists.
		/// </summary>
		public Telepointer RP_Telepointer {
			get { return telepointer; }
		}

		public float Clarity {
			get { return (float)sd[clarityPath]; }
			set { sd[clarityPath] = value; }
		}
			
		public PhotoDistortStyle DistortStyle {
			get { return (PhotoDistortStyle)sd[distortionPath]; }
			set { sd[distortionPath] = value; }
		}

		public CaptureMethod CapturingMethod {
			get { return captureMethod; }
		}
		#endregion

		/// <summary>
		/// Returns true if this client owns the shared desktop.
		/// </summary>
		public bool IsMaster() {
			return master;
		}
		
		/// <summary>
		/// Grabs a desktop image.
		/// </summary>
		public void GrabImage() {			
			try {
				switch ( captureMethod ) {
					case CaptureMethod.Region:					
						imagePhoto = Clarity < 0 ? rc.GrabRegionPhoto() : rc.GrabRegionPhoto( Clarity, DistortStyle );
						ImageDescription = rc.Description;
						break;
					case CaptureMethod.Window:
						imagePhoto = Clarity < 0 ? wc.GrabWindowPhoto() : wc.GrabWindowPhoto( Clarity, DistortStyle );
						// The tile is dereferenced without a null check. StartItem calls GrabImage
						// before the tile is created, which is safe only because the capture
						// method is still Region at that point.
						tile.ShowErrorMsg = false;
						break;
					case CaptureMethod.ActiveWindow:
						imagePhoto = Clarity < 0 ? awc.GrabWindowPhoto() : awc.GrabWindowPhoto( Clarity, DistortStyle );						
						tile.ShowErrorMsg = false;
						break;
				}							
				// A successful grab clears the shared error message, so viewers drop any earlier
				// minimized or closed notice.
				sd[imgErrMsgPath] = null;
				if ( tile != null )
					tile.ShowErrorMsg = false;
			}
			catch ( DesktopLib.WindowMinimizedException ) {				
				// The message is written to the local tile and to the shared key, so viewers see
				// the same text through imgErrMsgSub_Notified.
				tile.SetErrorMsg( "The " + ImageDescription + " window is minimized.", Colour.AwayColour );				
				tile.ShowErrorMsg = true;
				sd[imgErrMsgPath] = "The " + ImageDescription + " window is minimized.";				
			}
			catch ( DesktopLib.WindowClosedException ) {				
				tile.SetErrorMsg( "The " + ImageDescription + " window has been closed.", Colour.DarkColour );		
				tile.ShowErrorMsg = true;
				sd[imgErrMsgPath] = "The " + ImageDescription + " window has been closed.";				
			}
			// Runs even after a minimized or closed window exception. In that case imagePhoto
			// keeps the previous successful capture, and thumbnails are rebuilt from it. On the
			// very first call it would still be null.
			lastUpdated = System.DateTime.Now;				
			// Copies are taken so that scaling the thumbnail does not alter imagePhoto.
			// GetImagePreview and the pointing mapping still rely on imagePhoto's full size.
			thumbnailPhoto = imagePhoto.Copy( 0, 0, imagePhoto.Width, imagePhoto.Height, PhotoCopyStyle.None ) as Photo;
			ScalePhoto( EST_TRANSIENT_SIZE, thumbnailPhoto );
			// The bigPhoto is a clearer/bigger image displayed when another Desktop Item wants to pull it.
			bigPhoto = imagePhoto.Copy( 0, 0, imagePhoto.Width, imagePhoto.Height, PhotoCopyStyle.None ) as Photo;			
		}

		internal Image GrabImagePreview( Size size ) {
			try {
				switch ( captureMethod ) {
					case CaptureMethod.Region:
						imagePhoto = rc.GrabRegionPhoto();
						ImageDescription = rc.Description;												
						break;
					case CaptureMethod.Window:
						imagePhoto = wc.GrabWindowPhoto();
						tile.ShowErrorMsg = false;
						break;
					case CaptureMethod.ActiveWindow:
						imagePhoto = awc.GrabWindowPhoto();
						tile.ShowErrorMsg = false;
						break;
				}							
			}
			catch ( DesktopLib.WindowMinimizedException ) {				
				tile.SetErrorMsg( "The " + ImageDescription + " window is minimized.", Colour.AwayColour );				
				tile.ShowErrorMsg = true;
				sd[imgErrMsgPath] = "The " + ImageDescription + " window is minimized.";				
				return null;
			}
			catch ( DesktopLib.WindowClosedException ) {				
				tile.SetErrorMsg( "The " + ImageDescription + " window has been closed.", Colour.DarkColour );		
				tile.ShowErrorMsg = true;
				sd[imgErrMsgPath] = "The " + ImageDescription + " window has been closed.";				
				return null;
			}			
			Photo preview = imagePhoto.Copy( 0, 0, imagePhoto.Width, imagePhoto.Height, PhotoCopyStyle.None ) as Photo;
			// An empty size means the preview is kept at full capture size.
			if ( !size.IsEmpty )
				ScalePhoto( size, preview );
			if ( Clarity >= 0 )
				preview.Distort( Clarity, DistortStyle );
			return DesktopLib.DesktopUtil.PhotoToBitmap( preview );
		}

		/// <summary>
		/// When the user decide to update the image.
		/// </summary>
		public void UpdateImage() {			
			GrabImage();
			OnImageChanged( EventArgs.Empty );
			sd[thumbnailPath] = pngObj.Compress( thumbnailPhoto );
			if ( requests > 0 )
				sd[bigImgPath] = pngObj.Compress( bigPhoto );
			sd[lastUpdatedPath] = lastUpdated;			
		}

		/// <summary>
		/// Gets the image of the desktop.
		/// </summary>
		/// <param name="size">The size</param>
		/// <returns>The image scaled to fit the size.</returns>
		public Image GetImage( Size size ) {
			return GetImage( size, false );
		}

		public Image GetBigImage( Size size ) {
			return GetImage( size, true );
		}

		public Size GetBigImageSize() {
			Size size;
			if ( IsMaster() )
				size = new Size( imagePhoto.Width, imagePhoto.Height );
			else {
				try {
					Collabrary.Buffer pic = (Collabrary.Buffer)sd[bigImgPath];
					Photo p = (Photo)pngObj.Decompress( pic );
					size = new Size( p.Width, p.Height );
				}
				catch ( Exception ) {
					// Send back a default size to be drawn as. The drawing code will draw the
					// proper error msg, don't worry.
					size = new Size( 1, 1 );				
				}
			}
			return size;
		}

		public Image GetImagePreview( Size size, bool big ) {
			if ( imagePhoto != null ) {
				Photo use = big ? imagePhoto : thumbnailPhoto;
				Photo p = use.Copy( 0, 0, use.Width, use.Height, PhotoCopyStyle.None ) as Photo;
				ScalePhoto( size, p );
				// As in GrabImage, a negative Clarity means no distortion.
				if ( Clarity >= 0 )
					p.Distort( Clarity, DistortStyle );
				return Image.FromHbitmap( p.Hbitmap );
			}
			else {
				return Image.FromStream( typeof( Desktop ).Assembly.GetManifestResourceStream( "DesktopItem.DefaultDesktop.png" ) );
			}
		}

		private Image GetImage( Size size, bool big ) {
			if ( IsMaster() ) {
				if ( imagePhoto != null ) {
					Photo use = big ? bigPhoto : thumbnailPhoto;
					Photo p = use.Copy( 0, 0, use.Width, use.Height, PhotoCopyStyle.None ) as Photo;
					ScalePhoto( size, p );
					return Image.FromHbitmap( p.Hbitmap );
				}
				else {
					return Image.FromStream( typeof( Desktop ).Assembly.GetManifestResourceStream( "DesktopItem.DefaultDesktop.png" ) );
				}
			}
			else {
				try {
					string which = big ? bigImgPath : thumbnailPath;
					Collabrary.Buffer pic = (Collabrary.Buffer)sd[which];
					Photo p = (Photo)pngObj.Decompress( pic );
					ScalePhoto( size, p );
					return Image.FromHbitmap( p.Hbitmap );
				}
				catch ( Exception ) {
					return Image.FromStream( typeof( Desktop ).Assembly.GetManifestResourceStream( "DesktopItem.DefaultDesktop.png" ) );
				}
			}
		}

		/// <summary>
		/// Gets the date when this image was taken.
		/// </summary>
		public DateTime GetLastUpdated() {
			try {
				if ( IsMaster() )
					return lastUpdated;
				// For viewers, the value is the owner's grab time as shared through
				// lastUpdatedPath.
				return (DateTime)sd[lastUpdatedPath];
			}
			catch ( Exception ) {
				// An arbitrary default date.
				// DateTimePicker does not accept null and DateTime.MinValue will cause an exception.
				return System.DateTime.MinValue;
			}
		}

		private void ScalePhoto( Size size, IPhoto p ) {
			try {
				// Fits the photo inside the size while keeping its aspect ratio. For example, an
				// 800x600 photo in a 128x128 box gives ratio 0.75, a height of 96 (less than 128),
				// and so 128x96. Any exception from Resize is swallowed, which leaves the photo at
				// its original size.
				if ( p.Width >= p.Height ) {
					float ratio = (float)p.Height / p.Width;
					int height = (int)( size.Width * ratio );
					if ( height < size.Height )
						p.Resize( size.Width, height, true );
					else {																	
						// The scaled height would overflow the box. The box height is used instead
						// and the width is derived from it.
						int width = (int)( size.Height / ratio ) ;
						p.Resize( width, size.Height, true );
					}
				}
				else{
					float ratio = (float)p.Width / p.Height;
					int width = (int)( size.Height * ratio ) ;
					if ( width < size.Width )
						p.Resize( width, size.Height, true );
					else {															
						// Same case for portrait images. The width is pinned to the box width and
						// the height is derived from it.
						int height = (int)( size.Width / ratio );					
						p.Resize( size.Width, height, true );
					}
				}
			}
			catch ( Exception ) {
			}
		}
		#region Events
		public event EventHandler ImageChanged {
			add {
				lock ( this ) {
					imageChanged += value;
				}
			}

			remove {
				lock ( this ) {
					imageChanged -= value;
				}
			}
		}

		protected virtual void OnImageChanged( EventArgs e ) {
			if ( imageChanged != null )
				imageChanged( this, e );

			// Used to update other clients that the Desktop image thumbnail has changed.
			OnItemChanged( new ChangeEventArgs( 50 ) );
		}

		/// <summary>
		/// Gets or sets the UpdateTimer (used when time is elapsed for turning the timer off).
		/// </summary>
		public Timer UpdateTimer {
			get { return updateTimer; }
			set { updateTimer = value; }
		}

		/// <summary>
		/// Gets or sets the UpdateInterval (the interval between updates on the timer).
		/// </summary>
		public int UpdateInterval {
			get {
				return updateInterval;
			}
			set {
				updateInterval = value;
			}
		}

		/// <summary>
		/// Executes the update timer but displays a warning time.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UpdateTimer_Tick( object sender, EventArgs e ) {
			// Each Tick handler swaps itself for the other, so the timer alternates between two
			// phases: a warning phase lasting AUTO_UPDATE_WARNING_TIME (3000 ms) and an update
			// phase lasting UpdateInterval minus that. Only one of the two handlers may be
			// attached at a time, or both would run on every tick.
			UpdateTimer.Tick += new EventHandler( UpdateTimer_WarningTick );					
			UpdateTimer.Tick -= new EventHandler( UpdateTimer_Tick );					
			// Resets the interval for the wait before the next warning. With UpdateRate 6,
			// UpdateInterval is 60000 ms, so the wait is 57000 ms followed by a 3000 ms warning,
			// which gives one grab every 60 seconds.
			UpdateTimer.Interval = UpdateInterval - AUTO_UPDATE_WARNING_TIME;
			UpdateImage();
			// Red marks that at least one viewer is pulling the big image. When there are no
			// requests, the border is hidden again after the yellow warning.
			if ( requests > 0 )
				tile.BorderColor = Color.Red;
			else
				tile.BorderVisible = false;	
			if ( CapturingMethod.Equals( CaptureMethod.Region ) ) {
				rc.HandlesColor = Color.Red;
				rc.HandlesOpacity = .25;
			}
		}

		/// <summary>
		/// Alerts the user that it is time to update, that is updating will occur after the warning time.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void UpdateTimer_WarningTick( object sender, EventArgs e ) {
			UpdateTimer.Tick -= new EventHandler( UpdateTimer_WarningTick );
			UpdateTimer.Tick += new EventHandler( UpdateTimer_Tick );
			// The warning phase lasts exactly AUTO_UPDATE_WARNING_TIME. After it, UpdateTimer_Tick
			// grabs and publishes the image.
			UpdateTimer.Interval = AUTO_UPDATE_WARNING_TIME;
			// The yellow warning border is shown only when no viewer is holding the big image.
			// When there are requests, the border is already visible in red and only its colour
			// changes.
			if ( requests <= 0 )
				tile.BorderVisible = true;		
			tile.BorderColor = Color.Yellow;	
			if ( CapturingMethod.Equals( CaptureMethod.Region ) ) {
				rc.HandlesColor = Color.Yellow;
				rc.HandlesOpacity = 1;
			}
		}

		/// <summary>
		/// Asks for a big desktop.
		/// </summary>
		public void RequestBigImage() {			
			// Increments the shared request count that the owner watches. Each call must be paired
			// with ReleaseBigImage, or the owner keeps publishing the big image. Calling it twice
			// also attaches bigImgSub_Notified twice.
			bigImgSub.Notified += new SubscriptionEventHandler( bigImgSub_Notified );			
			// This read-increment-write is not atomic across clients. Two viewers requesting at
			// the same moment can leave the count one short.
			int val = (int)sd[bigImgRequestPath];
			val++;			
			sd[bigImgRequestPath] = val;
		}

		/// <summary>
		/// Releases this client's request for the big desktop image.
		/// </summary>
		public void ReleaseBigImage() {			
			// The shared key can already be gone when the item is being torn down. The count is
			// decremented only while the key still exists.
			if ( sd.Contains( bigImgRequestPath ) ) {	
				bigImgSub.Notified -= new SubscriptionEventHandler( bigImgSub_Notified );				
				int val = (int)sd[bigImgRequestPath];
				val--;				
				sd[bigImgRequestPath] = val;
			}
		}

		/// <summary>
		/// Fires the image changed upon a change to "desktopbig" (the bigger image).
		/// </summary>
		private void bigImgSub_Notified( object sender, SubscriptionEventArgs e ) {			
			if ( SubscriptionNotification.Removed != e.Reason)	//if not falling out of scope call the changed event					
				OnImageChanged( new EventArgs() );			
		}

		/// <summary>
		/// Fires the image changed upon a notification of a change in the number of people interested in 
		/// viewing the bigger image.
		/// </summary>
		private void bigImgRequestSub_Notified( object sender, SubscriptionEventArgs e ) {						
			// Only Modified notifications are acted on. The value is the number of clients
			// currently holding a request for the big image, as kept by RequestBigImage and
			// ReleaseBigImage.
			if ( SubscriptionNotification.Modified == e.Reason ) {
				requests = (int)e.Value;
				// The big image is published only while at least one request is held. It is
				// cleared to null when the count reaches zero, so an unused full-size image is not
				// kept in the shared dictionary.
				sd[bigImgPath] = requests == 0 ? null : pngObj.Compress( bigPhoto );
				if ( requests > 0 ) {
					if ( !tile.BorderVisible )
						tile.BorderVisible = true;
					if ( !tile.BorderColor.Equals( Color.Red ) )
						tile.BorderColor = Color.Red;
				}
				else if ( tile.BorderVisible ) {
						if ( tile.BorderColor.Equals( Color.Red ) )
							tile.BorderVisible = false;
				}
			}
		}
		#endregion

		/// <summary>
		/// Fires upon a change in the coordinates to point at within the desktop image.
		/// </summary>
		private void pointingSub_Notified( object sender, SubscriptionEventArgs e ) {			
			if ( e.Value != null ) {
				Point p = (Point)e.Value;				
				// This size is computed but the mapping below does not use it. Only the capture
				// bounds are used.
				Size size = new Size( imagePhoto.Width, imagePhoto.Height );				
				int x = 0;
				int y = 0;
				switch ( CapturingMethod ) {
					case CaptureMethod.Region:
						// The pointing coordinates arrive as percentages (0-100) of the captured
						// area and are mapped back to screen pixels. For example, a region from
						// (100,200) to (500,400) with p = (50,25) gives x = 100 + 50*400/100 = 300
						// and y = 200 + 25*200/100 = 250.
						x = rc.UpperLeftCornerLocation.X + p.X * ( rc.LowerRightCornerLocation.X - rc.UpperLeftCornerLocation.X ) / 100 ;
						y = rc.UpperLeftCornerLocation.Y + p.Y * ( rc.LowerRightCornerLocation.Y - rc.UpperLeftCornerLocation.Y ) / 100;
						break;
					case CaptureMethod.Window:
						Rectangle window = Win32.GetWindowBounds( wc.Handle );																		
						x = window.X + p.X * window.Width / 100;						
						y = window.Y + p.Y * window.Height / 100;						
						break;
					case CaptureMethod.ActiveWindow:						
						Rectangle aWindow = Win32.GetWindowBounds( awc.Handle );																		
						x = aWindow.X + p.X * aWindow.Width / 100;						
						y = aWindow.Y + p.Y * aWindow.Height / 100;												
						break;
				}
				telepointer.Visible = true;
				telepointer.Location = new Point( x, y );
			}
			else
				telepointer.Visible = false;			
		}

		/// <summary>
		/// Sends the mouse's move to other clients.
		/// </summary>
		/// <param name="xpercent">The x percent x / width</param>
		/// <param name="ypercent">The y percent y / height</param>
		public void SendMouseMove( int xpercent, int ypercent ) {
			// Values are percentages of the image width and height, not pixels. This way viewers
			// showing the image at any scale send positions that the owner can map back to the
			// screen.
			sd[pointingPath] = new Point( xpercent, ypercent );
		}
		
		/// <summary>
		/// Tells everyone that the master has stopped sending out mouse moves.
		/// </summary>
		public void EndMouseMove() {
			// Null is the signal that pointing has stopped. The owner hides the telepointer, and
			// RemoteActivityOccurring reports false.
			sd[pointingPath] = null;
		}

		/// <summary>
		/// Creates a chat item.
		/// </summary>
		public void CreateChatItem() {
			// A new chat item is created only when none is recorded. An existing one is reused,
			// and the message subscription is made again on each call.
			if ( sd[chatItemPath] == null ) {
				CreateChatItem( PlaceKey + "/items/" + Guid.NewGuid().ToString() );
			}
			chatMsgSub = new Subscription();
			chatMsgSub.BeginInit();
			chatMsgSub.Dictionary = sd;
			chatMsgSub.Pattern = sd[chatItemPath] + "/messages";
			chatMsgSub.Notified += new SubscriptionEventHandler( desktop_ChatMessageChanged );
			chatMsgSub.EndInit();
			
		}

		/// <summary>
		/// Create a chat item at the specified key path.
		/// </summary>
		/// <param name="key"></param>
		public void CreateChatItem( string key ) {
			if ( sd[chatItemPath] == null ) {
				Map newItem = new Map();
				newItem["type"] = "Chat";
				newItem["owner"] = this.OwnerKey;
				newItem["place"] = this.PlaceKey;
				sd[key] = newItem;
				sd[chatItemPath] = key;
				chatSub = new Subscription();
				chatSub.BeginInit();
				chatSub.Dictionary = sd;
				chatSub.Pattern = key;
				chatSub.Notified += new SubscriptionEventHandler( chatSub_Notified );
				chatSub.EndInit();
			}
			// chatKey is set even when the chat item already exists, so later callers can share a
			// chat created by another client.
			chatKey = sd[chatItemPath] as string;
		}

		/// <summary>
		/// Stops a chat item.
		/// </summary>
		public void StopChatItem() {
			chatMsgSub.Notified -= new SubscriptionEventHandler( desktop_ChatMessageChanged );
		}

		/// <summary>
		/// Sends a message to the other users.
		/// </summary>
		/// <param name="message">Message</param>
		public void SendMessage( string message ) {		
			if ( sd[chatItemPath] == null )
				CreateChatItem();

			Map chatMessages = new Map();
			chatMessages["message"] = message;
			chatMessages["sender"] = sd[currentUserKey];
			// The "#-0" suffix on the messages path is how a new message is added to the shared
			// message list. The chat item is created first if none exists.
			sd[sd[chatItemPath] + "/messages#-0"] = chatMessages;
		}

		/// <summary>
		/// Fires on a change in the messages.
		/// </summary>
		private void desktop_ChatMessageChanged( object sender, SubscriptionEventArgs e ) {    			
			Map newMessage = e.Value as Map;
			if( newMessage != null ) {
				rp.UpdateText( newMessage );
			}	
		}

		/// <summary>
		/// Returns true if remote activity is occurring on this desktop.
		/// </summary>
		/// <returns></returns>
		public bool RemoteActivityOccurring() {
			// A present but null pointing value counts as no activity, matching EndMouseMove.
			if ( sd.Contains( pointingPath ) && sd[pointingPath] != null )
				return true;
			return false;
		}

		/// <summary>
		/// Stops any current remote activity occurring on this desktop.
		/// </summary>
		public void KillRemoteActivity() {
			sd[stopRemotePath] = ownerName;
		}

		/// <summary>
		/// Fires on a change in stopping remote activity.
		/// </summary>
		private void stopRemoteSub_Notified( object sender, SubscriptionEventArgs e ) {
			// Only a viewer with a marker showing reacts; the owner's name is taken from the
			// notified value.
			if ( SubscriptionNotification.Modified == e.Reason &&
				RP != null	&& RP.MarkerVisible ) {
				string ownerName = e.Value as string;
				MessageBox.Show( ownerName + " has stopped remote activity.", "Stop Remote Activity" );					
				RP.RemoveMarker();
				RP.Close();				
			}
		}

		/// <summary>
		/// Fires on a change in the chat item key.
		/// </summary>
		private void chatItemSub_Notified( object sender, SubscriptionEventArgs e ) {						
		}

		/// <summary>
		/// Fires upon a change in the data at the chat item's specified key path.
		/// </summary>
		private void chatSub_Notified( object sender, SubscriptionEventArgs e ) {
			// When the chat item is deleted, its reference is cleared so the next message creates
			// a new one.
			if ( e.Reason == SubscriptionNotification.Removed ) {
				sd[chatItemPath] = null;
				StopChatItem();			
			}
		}
		
		/// <summary>
		/// Gets all of the messages of the chat item.
		/// </summary>
		/// <returns>SharedDictionary.Vector containing all messages.</returns>
		public SharedDictionary.Vector GetAllMessages() {
			string key = sd[chatItemPath] as string;
			if ( key != null && sd.Contains( key + "/messages" ) ) {
				return sd[key + "/messages"] as SharedDictionary.Vector;
			}
			else
				return null;
		}

		/// <summary>
		/// Fires on a change in the telepointer's name.
		/// </summary>
		private void pointerSub_Notified( object sender, SubscriptionEventArgs e ) {
			if ( e.Value != null ) {
				telepointer.TelepointerName = (string)e.Value;
			}
			else
				telepointer.TelepointerName = String.Empty;				
		}

		/// <summary>
		/// Used to set the telepointer's name to the current user.
		/// </summary>
		public void SetTelepointerName() {
			sd[pointerPath] = CurrentName;
		}

		/// <summary>
		/// Starts the overall remote pointing session.
		/// </summary>
		public void StartRemotePointing() {
			if ( RemoteActivityOccurring() ) {
				MessageBox.Show( OwnerName + " is already involved in Remote Pointing with someone else.", "Remote Pointing" );
			}
			else {
				if ( RP == null ) {
					// Writing the current user's key asks the owner. The reply names the requester,
					// and grantedSub_Notified acts only on the reply to this viewer's own request.
					sd[permissionPath] = currentUserKey;
					waitingForPermission = true;
				}
			}
		}

		/// <summary>
		/// Fires on the close of a remote pointing session.
		/// </summary>
		private void rp_Closed( object sender, EventArgs e ) {
			RP = null;
			ReleaseBigImage();
			EndMouseMove();
			StopChatItem();
		}

		/// <summary>
		/// Fires when someone asks for permission.
		/// </summary>
		private void permissionSub_Notified( object sender, SubscriptionEventArgs e ) {			
			DialogResult dr = MessageBox.Show( "Do you give " + sd[(string)e.Value] + " permission to point at your desktop?", "Request for Remote Pointing", MessageBoxButtons.YesNo );
			// Every viewer receives the shared answer; it names the requester it is for.
			Map answer = new Map();
			answer["requester"] = e.Value;
			answer["granted"] = dr.Equals( DialogResult.Yes );
			sd[grantedPath] = answer;
		}

		/// <summary>
		/// Fires when someone answers a request for permission.
		/// </summary>
		private void grantedSub_Notified( object sender, SubscriptionEventArgs e ) {						
			if ( e.Reason != SubscriptionNotification.Removed ) {
				Map answer = (Map)e.Value;
				bool granted = (bool)answer["granted"];																
				if ( waitingForPermission && currentUserKey.Equals( answer["requester"] ) ) {
					if ( granted ) {
						RP = new RemotePointing( this );
						RP.Closed += new EventHandler( rp_Closed );
						RP.Show();
						SetTelepointerName();						
					}
					else
						MessageBox.Show( "Sorry, " + OwnerName + " did not give you permission to point at their desktop.", "Remote Pointing" );					

					waitingForPermission = false;
				}			
			}
		}

		#region Windows Mouse Hook

		/// <summary>
		/// Change the method of capturing the screen.
		/// </summary>
		/// <param name="newMethod">The new way to capture the screen.</param>
		public void ChangeCaptureMethod( CaptureMethod newMethod, object param ) {						
			// The old method's side effects are undone before switching: region handles are
			// hidden, and the active-window mouse hook is stopped.
			switch ( captureMethod ) {
				case CaptureMethod.Region:					
					rc.HandlesVisible = false;
					break;
				case CaptureMethod.Window:
					break;
				case CaptureMethod.ActiveWindow:					
					StopWindowsMouseHook();
					break;
			}
			captureMethod = newMethod;
			switch ( newMethod ) {
				case CaptureMethod.Region:					
					rc.HandlesVisible = true;
					this.ImageDescription = rc.Description;
					break;
				case CaptureMethod.Window:
					IntPtr hWnd = (IntPtr)param;
					// A zero handle keeps the previous window capture, which may be null if no
					// window was chosen before.
					if ( !hWnd.Equals( IntPtr.Zero ) )
						wc = new WindowCapture( hWnd );						
					break;
				case CaptureMethod.ActiveWindow:
					this.ImageDescription = "Active Window";
					StartWindowsMouseHook();					
					break;
			}			
			UpdateImage();
		}

		/// <summary>
		/// Fires upon a windows mouse down event.
		/// </summary>
		private void hookManager_MouseDown( int x, int y, int hWnd, int MouseMessage, int HitTestCode, int dwExtraInfo ) {
			IntPtr newActiveHandle = Win32.GetActiveWindowHandle();
			// The capture is rebuilt only when the foreground window actually changes, so clicks
			// inside the same window do not trigger regrabs.
			if ( !newActiveHandle.Equals( activeHandle ) ) {
				activeHandle = newActiveHandle;
				awc = new WindowCapture( activeHandle );
				ImageDescription = Win32.GetActiveWindowTitle();
				// The hook can stay running after switching away only if StopWindowsMouseHook is
				// skipped. Hence the image is updated only when the active window is the current
				// capture method.
				if ( CapturingMethod.Equals( CaptureMethod.ActiveWindow ) )
					UpdateImage();
			}
		}

		/// <summary>
		/// Turn on the windows mouse hook.
		/// </summary>
		public void StartWindowsMouseHook() {
			hookManager.StartWindowsHook();
			// Starts on the separate window if it is open, otherwise on a zero handle, until the
			// first mouse down selects a real window.
			if ( separate != null )
				activeHandle = separate.Handle;
			else
				activeHandle = IntPtr.Zero;
			awc = new WindowCapture( activeHandle );
		}

		/// <summary>
		/// Turn off the windows mouse hook.
		/// </summary>
		public void StopWindowsMouseHook() {
			hookManager.StopWindowsHook();
		}
		
		/// <summary>
		/// Gets the title of the window that you are now capturing, if any.
		/// </summary>
		public string SelectedWindowTitle {			
			get {
				try {
					return Win32.GetWindowText( wc.Handle );
				}
				catch ( Exception ) {
					return "The window has been closed.";
				}
			}
		}		
		#endregion		

		private void masterOffSub_Notified( object sender, SubscriptionEventArgs e ) {
			if ( e.Reason == SubscriptionNotification.Removed ) {
				tile.SetErrorMsg( "This user has logged off, please close this item.", Colour.AwayColour );
				tile.ShowErrorMsg = true;
			}
		}

		private void imgErrMsgSub_Notified( object sender, SubscriptionEventArgs e ) {
			try {
				if ( e.Reason == SubscriptionNotification.Modified )
					if ( e.Value != null ) {
						string msg = e.Value as string;
						tile.SetErrorMsg( msg, Colour.AwayColour );
						tile.ShowErrorMsg = true;
					}
					else
						tile.ShowErrorMsg = false;
			}
			catch ( Exception ) {
			}
		}	

		public int PhotoDistortStyleToInt() {
			if ( Clarity < 0 )
				return 0;
			else {
				switch ( DistortStyle) {
					case PhotoDistortStyle.Square :
						return 1;
					case PhotoDistortStyle.Vertical:
						return 2;
					case PhotoDistortStyle.Horizontal:
						return 3;
					case PhotoDistortStyle.Circle:
						return 4;					
				}				
				return 0;
			}
		}

		/// <summary>
		/// Used for the getter that will notify on a change (or remain idle for 5 minutes).
		/// </summary>
		public event EventHandler IdleStatusChanged {
			add {
				lock ( this ) {
					idleStatusChanged += value;					
				}
			}
			remove {
				lock ( this ) {
					idleStatusChanged -= value;
				}
			}
		}

		/// <summary>
		/// Notification for idle status.
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnIdleStatusChanged( EventArgs e ) {
			if ( idleStatusChanged != null )
				idleStatusChanged( this, e );
		}

		private void statusSub_Notified( object sender, SubscriptionEventArgs e ) {			
			if ( SubscriptionNotification.Removed != e.Reason )	//if not falling out of scope call the changed event
				OnIdleStatusChanged( new EventArgs() );
			// Item change 30 is raised for every idle status notification, including removal.
			OnItemChanged( new ChangeEventArgs( 30 ) );
		}

		private void idle_InputIdle( object sender, EventArgs e ) {
			IdleStatus = true;
		}

		private void idle_InputActive( object sender, EventArgs e ) {
			IdleStatus = false;
		}
		
		/// <summary>
		/// Gets or sets whether the owner's input is idle.
		/// </summary>
		public bool IdleStatus {
			get { 
				// Reports not idle until the owner has written a status.
				if ( sd.Contains( idleStatusPath ) )
					return (bool)sd[idleStatusPath]; 
				return false; 
			}			
			set {
				sd[idleStatusPath] = value;
			}
		}
	} 
}
