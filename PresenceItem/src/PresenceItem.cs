/*
 * Backs one person's presence tile in a shared place, with status, message, picture, snapshot
 * video, a larger on-demand video feed, sound and alerts, all kept as keys in a SharedDictionary.
 * StartItem must run first: it records the dictionary, the item's key and whether the current user
 * owns the item (master), then derives every key and sets up the Subscriptions whose Notified
 * handlers turn remote changes into this class's events. The master publishes its owner's data
 * (picture, camera frames, idle-driven status) into the dictionary. Viewers read that data back
 * through the getters and write only per-viewer keys such as focus, big-video requests and alerts.
 * StopItem unhooks what StartItem hooked.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

using Microsoft.Win32;

using SideItem;

using GroupLab.Networking;
using Collabrary;

using ColourGenerator;

namespace PresenceItem
{
	[SideItem.ItemName("Presence")]
	public partial class PresenceItem: IItem
	{
		/// <summary>
		/// These four flags start with these defaults and are overwritten from the "/inicb" map
		/// each time that subscription reports a change.
		/// </summary>
		private bool displayAwareness = true;
		private bool displayAlertButton = false;
		private bool questionsbyEvent = false;
		private bool loggingInSD = false;
				
		private const int imageHeight = 144;
		private const int imageWidth = 172;
		private const string registryRoot = @"Software\VB and VBA Program Settings\PritavikCommunityBar\UserProperties";

		/// <summary>
		/// Key of this item's Map in sd; the Map holds "place" and "owner" entries that most other
		/// keys are built from. It stays null until StartItem runs, and StopItem tests it for that
		/// reason.
		/// </summary>
		private string path;
		private SharedDictionary sd;
		/// <summary>
		/// True when the current user owns this presence; only then do the Message, Status and
		/// Nimbus setters write, and only then are camera, registry, idle tracking and sound set
		/// up.
		/// </summary>
		private bool master;
		private string currentUserKey;
		private string placeKey;

		/// <summary>
		/// One tile per item, built in the constructor so the Nimbus and Focus change handlers can
		/// always push values into it.
		/// </summary>
		private PresenceTile tile;
		/// <summary>
		/// Every transient control handed out by GetTransientFocus; each removes itself here when
		/// disposed.
		/// </summary>
		private ArrayList transients;
		/// <summary>
		/// The one full-size window, or null; SeparateItem opens at most one, and its Closed
		/// handler clears this field.
		/// </summary>
		private Form separate;

		private string nimbusPath;
		private Subscription nimbusSub;

		private string focusPath;
		private Subscription focusSub;

		private string currentUserNimbusPath;
		private Subscription currentUserNimbusSub;

		private string ownerFocusPath;
		private Subscription ownerFocusSub;

		/// <summary>
		/// Local copies used when the matching shared key is absent; the getters refresh them from
		/// sd whenever the key exists.
		/// </summary>
		private int focus;
		private int nimbus;

		/// <summary>
		/// Set only when the idle tracker itself moved the status from "Online" to "Away", so that
		/// returning activity restores only a status this class changed.
		/// </summary>
		private bool autoAway;

		/// <summary>
		/// Fallback photo used whenever a stored buffer cannot be read; the master may replace it
		/// in StartItem with the picture file named in the registry.
		/// </summary>
		private Photo defaultPicture;

		private string messagePath;
		private Subscription messageSub;

		private string alertPath;
		private Subscription alertSub;

		//for inicb subscription
		private Subscription iniCBSub;
		
		private Camera bigCamera;
		private Subscription bigImageSub;

		// For sending big video
		private Subscription bigImageRequestSub;
		private string bigImagePath;
		private string bigImageRequestPath;

		private Subscription allowBigVideoSub;
		private string allowBigVideoPath;

		private Camera camera;
		private Subscription imageSub;
		private Image image;
		private string imagePath;
		private bool videoMode;
		private bool cameraAvailable;

		private IdleInputTracker idle;

		private Subscription activitySub;
		private string statusPath;

		private Subscription pictureSub;
		private string picturePath;

		private Speaker spkr;
		private Subscription soundSub;
		private string soundPath;

		private ColourGenerator.ColourGenerator colour;

		private RegistryKey rkey;
		
		private System.Windows.Forms.Timer testTmr;
		/// <summary>
		/// Used by camera_Captured as a once-only flag so the picture is copied into the snapshot
		/// key a single time while the camera is disconnected.
		/// </summary>
		private int counter;
		
		//for logging in sd
		private string statusLogPath;
		/// <summary>
		/// Log keys, built in iniCBSub_SubscriptionChanged only when event questions or logging are
		/// switched on.
		/// </summary>
		private string pictureLogPath;
		private string nimbusLogPath;
		private string messageLogPath;
		private string alertLogPath;
		private string invitationLogPath;
		
		/// <summary>
		/// Focus and nimbus start at 100, the full value used by the awareness arithmetic below.
		/// The default picture is loaded from default.jpg in the folder of the running assembly,
		/// and the tile is created here so it exists before StartItem raises any event.
		/// </summary>
		public PresenceItem ()
		{
			this.counter = 0;
			this.focus = 100;
			this.nimbus = 100;
			this.transients = new ArrayList ();
			this.autoAway = false;

			string fullAppName = Assembly.GetExecutingAssembly().Location;
			DirectoryInfo appPath = Directory.GetParent(fullAppName);
			string imageName = Path.Combine (appPath.FullName, "./default.jpg");

			this.defaultPicture = new PhotoClass();
			this.defaultPicture.Load (imageName);
			
			this.tile = new PresenceTile (this);
		}

		public bool CameraAvailable
		{
			get
			{
				return cameraAvailable;
			}
		}
		
		/// <summary>
		/// Turning video mode on only sticks while VideoConnected reports true; turning it off
		/// always sticks.
		/// </summary>
		public bool VideoMode
		{
			get 
			{
				return videoMode;
			}

			set 
			{
				if (value)
				{ 
					if (VideoConnected)
					{
						this.videoMode = value;
					}
				}
				else
				{ 
					this.videoMode = false; 
				}
			}
		}

		/// <summary>
		/// Reports true when no camera object is held or the camera does not implement the
		/// availability check, so only a camera that answers the check can report a disconnected
		/// device.
		/// </summary>
		public bool VideoConnected
		{
			get
			{
				try
				{
					if (camera != null)
					{
						ICameraEx cex = (ICameraEx)camera;
						return cex.IsDeviceAvailable (cex.DeviceId);
					}
					else
						return true;
				}
				catch (System.NotImplementedException)
				{
					return true;
				}

			}
		}

		/// <summary>
		/// relative importance for status (whether you still see it)
		/// </summary>
		public int StatusAwareness
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// relative importance for naming (whether you still see their name)
		/// </summary>
		public int NameAwareness
		{
			get
			{
				return 10;
			}
		}

		/// <summary>
		/// relative importance for message text (whether you still see them)
		/// </summary>
		public int MessageAwareness
		{
			get
			{
				return 20;
			}
		}

		/// <summary>
		/// relative importance for picture (whether you still see them)
		/// </summary>
		public int PictureAwareness
		{
			get
			{
				return 40;
			}
		}

		/// <summary>
		/// relative importance for video (whether you still see them)
		/// </summary>
		public int VideoAwareness
		{
			get
			{
				return 90;
			}
		}

		public ColourGenerator.ColourGenerator Colour 
		{
			get
			{
				return colour;
			}
		}

		/// <summary>
		/// The number of users that are watching this video
		/// </summary>
		public int NumVideoRequests
		{
			// Reads the viewer count stored at bigImageRequestPath, giving 0 when sd is missing,
			// the key is absent, or the value is not an int.
			get
			{
				int val = 0;

				if ((sd != null) && (sd.Contains (bigImageRequestPath)))
				{
					try
					{
						val = (int)sd [bigImageRequestPath];
					}
					catch
					{
						val = 0;
					}
				}

				return val;
			}
		}

		/// <summary>
		/// Whether or not the person owning this presence controls want to show their
		/// video to the people who have "favorited" them.
		/// </summary>
		public bool AllowBigVideo
		{
			// The flag is stored as the strings "yes" and "no"; an absent key, a non-string value
			// or any other text reads as false. The setter writes whether or not this user is the
			// master.
			get
			{
				string s = "no";

				if ((sd != null) && (sd.Contains (allowBigVideoPath)))
				{
					s = sd [allowBigVideoPath] as string;
				}

				return s == "yes";
			}
			set
			{
				string s;
				
				if (value)
					s = "yes";
				else
					s = "no";

				sd [allowBigVideoPath] = s;
			}
		}

		/// <summary>
		/// Reads the shared message or an empty string; the setter silently does nothing for a
		/// viewer.
		/// </summary>
		public string Message
		{
			get
			{
				if ((sd != null) && (sd.Contains (messagePath)))
				{
					return sd [messagePath] as string;
				}

				return string.Empty;
			}
			set
			{
				if (Master)
				{
					sd [messagePath] = value;
				}
			}
		}

		/// <summary>
		/// Follows two keys: the "place" entry of this item's Map gives a key whose value in sd is
		/// the place's name.
		/// </summary>
		public string PlaceName
		{
			get
			{
				if ((sd != null) && (path != null))
				{
					Map m = sd [path] as Map;
					string p = m ["place"] as string;

					return sd [p] as string;
				}

					
				return string.Empty;
			}
		}

		/// <summary>
		/// Decodes the JPEG buffer at bigImagePath and fits it to the given size. Any failure, such
		/// as a missing key or a buffer that will not decode, falls back to the ordinary snapshot
		/// from GetImage.
		/// </summary>
		public Image GetBigImage (Size size)
		{
			Image i;

			try 
			{
				Collabrary.Buffer buffer = (Collabrary.Buffer)sd [this.bigImagePath];
				JPEG jpeg = new JPEGClass ();
				Photo p = (Photo)jpeg.Decompress (buffer);

				ScalePhoto (size, p);

				i = Image.FromHbitmap (p.Hbitmap);
			}
			catch (Exception)
			{
				i = GetImage (size);
			}

			return i;
		}

		/// <summary>
		/// Adds one to the shared viewer count, treating a missing key as 0. The master's
		/// bigImageRequestSub sees the new count and starts the large feed when big video is
		/// allowed.
		/// </summary>
		public void RequestBigVideo ()
		{
			if (sd != null)
			{
				int val = 0;

				if (sd.Contains (bigImageRequestPath))
				{
					val = (int)sd [bigImageRequestPath];
				}
				
				val++;
				sd [bigImageRequestPath] = val;
			}
		}

		/// <summary>
		/// Takes one from the shared count; when the key is missing it writes 0 instead. A count of
		/// 0 makes the master's request handler stop the large feed.
		/// </summary>
		public void ReleaseBigVideo ()
		{
			if (sd != null)
			{
				int val = 0;

				if (sd.Contains (bigImageRequestPath))
				{
					val = (int)sd [bigImageRequestPath];
					val--;
				}

				sd [this.bigImageRequestPath] = val;
			}
		}

		/// <summary>
		/// Get the last captured image of this person
		/// </summary>
		public Image GetImage (Size size)
		{
			// Decodes the JPEG snapshot the master publishes at imagePath, using a copy of the
			// default picture when the key is missing or decoding throws, then fits the result to
			// the requested size.
			Photo photo;

			try
			{
				Collabrary.Buffer buffer = (Collabrary.Buffer)sd [imagePath];
				JPEG jpeg = new JPEGClass ();
				photo = (Photo)jpeg.Decompress (buffer);
				buffer = null;
				jpeg = null;
			}
			catch (Exception)
			{
				// Works on a copy because ScalePhoto resizes in place. Using defaultPicture directly
				// would shrink the shared default.
				photo = defaultPicture.Copy (0, 0, 0, 0, PhotoCopyStyle.PhotoCopyStyleNone) as Photo;
			}

			ScalePhoto (size, photo);
			
			Image i = Image.FromHbitmap (photo.Hbitmap);

			photo = null;
			return i;
		}

		/// <summary>
		/// Get the picture of this person
		/// </summary>
		public Image GetPicture (Size size)
		{
			// Same decode-or-default path as GetImage, but reading the owner's picture key instead
			// of the live snapshot.
			Photo photo;

			try
			{
				Collabrary.Buffer buffer = sd [picturePath] as Collabrary.Buffer;
				JPEG jpeg = new JPEGClass ();
				photo = (Photo)jpeg.Decompress (buffer);
				buffer = null;
				jpeg = null;
			}
			catch (Exception)
			{
				photo = defaultPicture.Copy (0, 0, 0, 0, PhotoCopyStyle.PhotoCopyStyleNone) as Photo;
			}

			ScalePhoto (size, photo);

			Image i = Image.FromHbitmap (photo.Hbitmap);
			photo = null;
			
			return i;
		}

		/// <summary>
		/// Fits the photo inside the box while keeping its aspect ratio, matching the box width
		/// when that leaves the height inside the box and the box height otherwise. For a 640x480
		/// photo in a 152x132 box, the ratio is 0.75 and the scaled height is 114, so it becomes
		/// 152x114. A 480x640 photo gives a scaled height of 202, so it becomes 99x132.
		/// </summary>
		public void ScalePhoto (Size size, IPhoto p)
		{
			float ratio = (float)p.Height / p.Width;
			int scaledHeight = (int)(size.Width * ratio);

			if (scaledHeight < size.Height)
			{
				p.Resize (size.Width, scaledHeight, true);
			}
			else
			{
				p.Resize ((int)(size.Height * (1f / ratio)), size.Height, true);
			}
		}

		/// <summary>
		/// An existing file is loaded and its name stored under "picture" in the registry key,
		/// which StartItem opens only for the master. A missing file publishes a copy of the
		/// default picture instead. Either way the photo is fitted to 152x132, JPEG-compressed and
		/// written to picturePath, which fires PictureChanged on every subscriber.
		/// </summary>
		public void SetPicture (string fileName)
		{
			Photo p = new PhotoClass ();
			FileInfo fi = new System.IO.FileInfo (fileName);
			if (fi.Exists)
			{
				p.Load (fileName);
				rkey.SetValue("picture", fileName); 

			}
			else
			{
				p = defaultPicture.Copy (0, 0, 0, 0, PhotoCopyStyle.PhotoCopyStyleNone) as Photo;
			}

			ScalePhoto (new Size (152, 132), p);
			
			JPEG jpeg = new JPEGClass ();
			Collabrary.Buffer buffer = jpeg.Compress (p);
			sd [picturePath] = buffer;
		}

		/// <summary>
		/// An absent status reads as "Online", the same text the idle handlers compare against; the
		/// setter ignores writes from viewers.
		/// </summary>
		public string Status
		{
			get
			{
				if ((sd != null) && (sd.Contains (statusPath)))
				{
					return sd [statusPath] as string;
				}

				return "Online";
			}
			set
			{
				if (Master)
				{
					sd [statusPath] = value;
				}
			}
		}
		
		public bool isDisplayAlert
		{
			get
			{
				return displayAlertButton;
			}
		}
		
		public bool IsDisplayAwareness
		{
			get
			{
				return displayAwareness;
			}
		}
		
		public bool  isEventQuestions
		{
			get
			{
				return questionsbyEvent;
			}
		}
				
		public bool isLogSD
		{
			get
			{
				return loggingInSD;
			}
		}
		
		/// <summary>
		/// Scales the viewer's own nimbus by the owner's focus toward the viewer, each defaulting
		/// to 100 when its key is missing. For an owner focus of 50 and a viewer nimbus of 80, the
		/// result is 0.5 * 80 = 40. Only viewers set these two keys in StartItem.
		/// </summary>
		public int OwnerAwareness
		{
			get
			{
				int currentUserNimbus;

				if ((sd != null) && (sd.Contains (currentUserNimbusPath)))
				{
					currentUserNimbus = (int)sd [currentUserNimbusPath];
				}
				else
				{
					currentUserNimbus = 100;
				}

				int ownerFocus;

				if ((sd != null) && (sd.Contains (ownerFocusPath)))
				{
					ownerFocus = (int)sd [ownerFocusPath];
				}
				else
				{
					ownerFocus = 100;
				}

				return (int)((ownerFocus / 100f) * currentUserNimbus);
			}
		}

		/// <summary>
		/// The setter writes to the shared focus key once StartItem has built it; before that it
		/// only changes the local copy. The getter prefers the shared value and caches it.
		/// </summary>
		public int UserFocus
		{
			get 
			{
				if ((sd != null) && (sd.Contains (focusPath)))
				{
					focus = (int)sd [focusPath];
				}

				return focus; 
			}
	
			set 
			{
				if (this.focusPath != null)
				{
					sd [focusPath] = value;
				}
				else
				{
					focus = value;
				}
			}
		}

		/// <summary>
		/// Focus taken as a percentage of nimbus: a focus of 50 and a nimbus of 80 give 40.
		/// </summary>
		public int Awareness
		{
			get { return (int)(((float)UserFocus / 100d) * (float)Nimbus); }
		}

		/// <summary>
		/// Getter refreshes the cached nimbus from sd when present; the setter is ignored for
		/// viewers.
		/// </summary>
		public int Nimbus
		{
			get 
			{
				if ((sd != null) && (sd.Contains (nimbusPath)))
				{
					nimbus = (int)sd [nimbusPath];
				}

				return nimbus;
			}
	
			set 
			{
				if (Master)
				{
					sd [nimbusPath] = value;
				}
			}
		}

		public bool Master 
		{
			get 
			{
				return master;
			}
		}

		/// <summary>
		/// The shared dictionary key pointing to the owner of this presence item
		/// </summary>
		public string OwnerKey
		{
			get
			{
				if ((sd != null) && (sd.Contains (path)))
				{
					Map m = sd [path] as Map;
					return m ["owner"] as string;
				}

				return string.Empty;
			}
		}

		/// <summary>
		/// The shared dictionary key pointing to the current user
		/// </summary>
		public string CurrentUserKey 
		{
			get
			{
				return currentUserKey;
			}
		}

		/// <summary>
		/// The name of the owner of this presence item
		/// </summary>
		public string OwnerName
		{
			// Looks up OwnerKey in sd and returns its value as the owner's display name, or the
			// literal "<name>" when the key is missing.
			get
			{
				if ((sd != null) && (sd.Contains (OwnerKey)))
				{
					return sd [OwnerKey] as string;
				}

				return "<name>";
			}
		}

		/// <summary>
		/// All keys below are built from path, placeKey and ownerKey, so these fields must be
		/// filled first; the item's Map must already hold "place" and "owner", and the place must
		/// have a "/colour" Map with int red, green and blue entries.
		/// </summary>
		public void StartItem (SharedDictionary sd, string path, bool master, string currentUserKey)
		{
			this.sd = sd;
			this.path = path;
			this.master = master;
			this.currentUserKey = currentUserKey;

			this.placeKey = (this.sd [this.path] as Map) ["place"] as string;
			string ownerKey = (this.sd [this.path] as Map) ["owner"] as string;

			Map m = (this.sd [this.placeKey+"/colour"] as Map);
			this.colour = new ColourGenerator.ColourGenerator (Color.FromArgb ((int)(m ["red"]), (int)(m ["green"]), (int)(m ["blue"])));

			statusPath = this.path + "/status";
			// statusPath must be set before this event so that handlers reading Status hit the
			// right key.
			this.OnStatusChanged (new EventArgs ());
			
			separate = null;
			// Nimbus lives under the place and owner, so every viewer of this owner in this place
			// shares one value.
			this.nimbusPath = placeKey + "/" + ownerKey + "/nimbus";
			this.nimbusSub = new Subscription ();
			this.nimbusSub.BeginInit ();
			this.nimbusSub.Pattern = this.nimbusPath;
			this.nimbusSub.Dictionary = this.sd;
			this.nimbusSub.Enabled = true;
			this.nimbusSub.Notified += new SubscriptionEventHandler (nimbusSub_Notified);
			this.nimbusSub.EndInit ();

			// Focus is keyed by place, owner and current user together, so each viewer keeps its
			// own focus on this owner.
			this.focusPath = placeKey + this.OwnerKey + this.CurrentUserKey + "/focus";
			this.focusSub = new Subscription ();
			this.focusSub.BeginInit ();
			this.focusSub.Pattern = this.focusPath;
			this.focusSub.Dictionary = this.sd;
			this.focusSub.Enabled = true;
			this.focusSub.Notified += new SubscriptionEventHandler (focusSub_Notified);
			this.focusSub.EndInit ();

			if (!this.master)
			{
				// Viewer-only keys: the viewer's own nimbus and the owner's focus on the viewer,
				// both feeding OwnerAwareness through ownerAwareness_Notified.
				this.currentUserNimbusPath = placeKey + "/" + this.CurrentUserKey + "/nimbus";
				this.currentUserNimbusSub = new Subscription ();
				this.currentUserNimbusSub.BeginInit ();
				this.currentUserNimbusSub.Pattern = this.currentUserNimbusPath;
				this.currentUserNimbusSub.Dictionary = this.sd;
				this.currentUserNimbusSub.Enabled = true;
				this.currentUserNimbusSub.Notified += new SubscriptionEventHandler (ownerAwareness_Notified);
				this.currentUserNimbusSub.EndInit ();

				this.ownerFocusPath = placeKey + this.CurrentUserKey + this.OwnerKey + "/focus";
				this.ownerFocusSub = new Subscription ();
				this.ownerFocusSub.BeginInit ();
				this.ownerFocusSub.Pattern = this.ownerFocusPath;
				this.ownerFocusSub.Dictionary = this.sd;
				this.ownerFocusSub.Enabled = true;
				this.ownerFocusSub.Notified += new SubscriptionEventHandler (ownerAwareness_Notified);
				this.ownerFocusSub.EndInit ();
			}

			messagePath = this.path + "/message";
			this.messageSub = new Subscription ();
			this.messageSub.BeginInit ();
			this.messageSub.Dictionary = this.sd;
			this.messageSub.Pattern = messagePath;
			this.messageSub.Enabled = true;
			this.messageSub.Notified += new SubscriptionEventHandler (messageSub_Notified);
			this.messageSub.EndInit ();

			if (!this.master)
			{
				// A viewer listens on its own alert key. SendAlert on the other side writes the
				// sender's key there, and alertSub_Notified rings only when that sender is this
				// item's owner.
				alertPath = this.placeKey + "/" + this.currentUserKey + "/alert";
				this.alertSub = new Subscription ();
				this.alertSub.BeginInit ();
				this.alertSub.Dictionary = this.sd;
				this.alertSub.Pattern = alertPath;
				this.alertSub.Enabled = true;
				this.alertSub.Notified += new SubscriptionEventHandler (alertSub_Notified);
				this.alertSub.EndInit ();
			}

			this.imagePath = this.path + "/snapshot";
			this.imageSub = new Subscription ();
			this.imageSub.BeginInit ();
			this.imageSub.Pattern = this.imagePath;
			this.imageSub.Enabled = true;
			this.imageSub.Dictionary = this.sd;
			this.imageSub.Notified += new SubscriptionEventHandler (imageSub_Notified);
			this.imageSub.EndInit ();

			// Takes effect only if VideoConnected is true at this point.
			VideoMode = true;

			this.activitySub = new Subscription ();
			this.activitySub.BeginInit ();
			this.activitySub.Dictionary = this.sd;
			this.activitySub.Pattern = statusPath;
			this.activitySub.Notified += new SubscriptionEventHandler (activitySub_Notified);
			this.activitySub.EndInit ();

			allowBigVideoPath = placeKey + "/" + ownerKey + "/allowBigVideo";
			this.allowBigVideoSub = new Subscription ();
			this.allowBigVideoSub.BeginInit ();
			this.allowBigVideoSub.Pattern = allowBigVideoPath;
			this.allowBigVideoSub.Dictionary = this.sd;
			this.allowBigVideoSub.Notified += new SubscriptionEventHandler (allowBigVideoSub_Notified);
			this.allowBigVideoSub.EndInit ();

			this.bigImagePath = this.path + "/bigImage";
			this.bigImageSub = new Subscription ();
			this.bigImageSub.BeginInit ();
			this.bigImageSub.Dictionary = this.sd;
			this.bigImageSub.Pattern = bigImagePath;
			this.bigImageSub.Notified += new SubscriptionEventHandler (bigImageSub_Notified);
			this.bigImageSub.EndInit ();

			this.bigImageRequestPath = this.path + "/bigImageRequest";
			
			//for inicb in place sub
			iniCBSub = new Subscription();
			iniCBSub.BeginInit();
			iniCBSub.SubscriptionChanged += new SubscriptionChangedEventHandler(iniCBSub_SubscriptionChanged);
			iniCBSub.Pattern = "/inicb";
			iniCBSub.Dictionary = this.sd;
			iniCBSub.Enabled = true;
			iniCBSub.EndInit();

			// The picture key is per place and owner, so every viewer's pictureSub watches the
			// same value.
			picturePath = placeKey + "/" + ownerKey + "/picture";

			// Master-only setup: open the per-user registry key, use a stored picture file if it
			// still exists, and read whether a camera is available.
			if (Master)
			{
				rkey = Registry.CurrentUser;
				rkey = rkey.CreateSubKey(registryRoot);
				string fullAppName = Assembly.GetExecutingAssembly().Location;
				DirectoryInfo appPath = Directory.GetParent(fullAppName);
				string imageName;

				string imageNameFromRegistry =string.Empty;
				imageNameFromRegistry = (string)rkey.GetValue("picture");
				if(imageNameFromRegistry != null)
				{
					FileInfo fi = new FileInfo(imageNameFromRegistry);
					if(fi.Exists)
					{
						imageName = imageNameFromRegistry;
						this.defaultPicture = new PhotoClass();
						this.defaultPicture.Load (imageName);

					}
				}
	
				string text= (string)rkey.GetValue("cameraAvailable");
				// Only the exact text "true" turns the camera on; a missing value leaves it off.
				this.cameraAvailable = text != null && text == "true";

				// When no file of this name exists, SetPicture falls through to publishing a copy
				// of defaultPicture, which the lines above may have replaced with the registry's
				// picture.
				this.SetPicture ("nonextistentfile");
			}

			pictureSub = new Subscription ();
			pictureSub.BeginInit ();
			pictureSub.Dictionary = this.sd;
			pictureSub.Pattern = picturePath;
			pictureSub.Notified += new SubscriptionEventHandler (pictureSub_Notified);
			pictureSub.EndInit ();

			if (this.master)
			{
				// The request subscription is only needed by a master that can actually send
				// video; StopItem unhooks it under the same test.
				if (CameraAvailable)
				{
					StartVideo ();
				
					this.bigImageRequestSub = new Subscription ();
					this.bigImageRequestSub.BeginInit ();
					this.bigImageRequestSub.Pattern = bigImageRequestPath;
					this.bigImageRequestSub.Dictionary = this.sd;
					this.bigImageRequestSub.Notified += new SubscriptionEventHandler (bigImageRequestSub_Notified);
					this.bigImageRequestSub.EndInit ();
				}

				// The idle tracker's idle and active events drive the automatic Away and Online
				// changes below.
				this.idle = new IdleInputTracker (1000, 300000);
				this.idle.InputIdle += new EventHandler (idle_InputIdle);
				this.idle.InputActive += new EventHandler (idle_InputActive);
			}

			this.OnNameChanged (new EventArgs ());

			// Sound is addressed to this item's own key; only the master plays what arrives, and
			// SendAudio is how others write to it.
			this.soundPath = this.path + "/sound";
			if (this.master)
			{
				this.spkr = new SpeakerClass ();
				this.spkr.Buffering = 1.0f;
				this.spkr.ResyncTimeout = 1.0f;
				this.soundSub = new Subscription ();
				this.soundSub.BeginInit ();
				this.soundSub.Pattern = soundPath;
				this.soundSub.Dictionary = this.sd;
				this.soundSub.Enabled = true;
				this.soundSub.Notified += new SubscriptionEventHandler (soundSub_Notified);
				this.soundSub.EndInit ();
			}
			
			// Raised once at the end so listeners start from the current nimbus, big-video
			// permission and picture without waiting for a change.
			this.OnNimbusChanged (new EventArgs ());
			this.OnAllowBigVideoChanged (new EventArgs ());
			this.OnPictureChanged (new EventArgs ());
		}

		/// <summary>
		/// A second call while the window is open does nothing; separate_Closed resets the field so
		/// a later call opens a fresh window.
		/// </summary>
		public void SeparateItem ()
		{
			if (this.separate == null)
			{
				if (this.master)
				{
					this.separate = new MasterPresenceFull (this);
				}
				else
				{
					this.separate = new SlavePresenceFull (this);
				}
				this.separate.Closed += new EventHandler (separate_Closed);
				this.separate.Show ();
			}
		}

		/// <summary>
		/// Each call builds a new control sized to the request and tracks it until it is disposed;
		/// StatusChanged is raised so the new control can show the current status.
		/// </summary>
		public System.Windows.Forms.Control GetTransientFocus (Size size)
		{
			System.Windows.Forms.Control c;
			if (this.Master)
			{
				c = new MasterTransient (this);
			}
			else
			{
				c = new SlaveTransient (this);
			}

			c.Size = size;
			c.Disposed += new EventHandler (t_Disposed);
			this.transients.Add (c);
			OnStatusChanged (new EventArgs ());
			return c;
		}

		/// <summary>
		/// Stores the requested focus through UserFocus, which writes the shared per-viewer key
		/// once StartItem has run, and returns the single shared tile.
		/// </summary>
		public System.Windows.Forms.Control GetTile (int focus)
		{
			this.UserFocus = focus;
			return this.tile;
		}
		
		public void StopItem ()
		{
			// path is only set by StartItem, so this and the viewer's block below skip unhooking
			// the subscriptions it creates if it never ran.
			if (this.path != null)
			{
				this.nimbusSub.Notified -= new SubscriptionEventHandler (nimbusSub_Notified);
				this.focusSub.Notified -= new SubscriptionEventHandler (focusSub_Notified);
				this.messageSub.Notified -= new SubscriptionEventHandler (messageSub_Notified);
				this.imageSub.Notified -= new SubscriptionEventHandler (imageSub_Notified);
				this.activitySub.Notified -= new SubscriptionEventHandler (activitySub_Notified);
				this.bigImageSub.Notified -= new SubscriptionEventHandler (bigImageSub_Notified);
				this.allowBigVideoSub.Notified -= new SubscriptionEventHandler (allowBigVideoSub_Notified);
				this.pictureSub.Notified -= new SubscriptionEventHandler (pictureSub_Notified);
				this.iniCBSub.SubscriptionChanged -= new SubscriptionChangedEventHandler (iniCBSub_SubscriptionChanged);
			}

			if (this.path != null && !this.master)
			{
				this.alertSub.Notified -= new SubscriptionEventHandler(alertSub_Notified);
				this.currentUserNimbusSub.Notified -= new SubscriptionEventHandler (ownerAwareness_Notified);
				this.ownerFocusSub.Notified -= new SubscriptionEventHandler (ownerAwareness_Notified);
			}

			// Mirrors the master-only setup in StartItem: idle tracking is switched off, the
			// registry key is closed, and the camera feeds are stopped only when they could have
			// been started.
			if (this.master)
			{
				this.idle.InputIdle -= new EventHandler (idle_InputIdle);
				this.idle.InputActive -= new EventHandler (idle_InputActive);

				this.idle.Enabled = false;
				this.soundSub.Notified -= new SubscriptionEventHandler (soundSub_Notified);
				this.rkey.Close ();

				if (CameraAvailable)
				{
					bigImageRequestSub.Notified -= new SubscriptionEventHandler (bigImageRequestSub_Notified);
					StopVideo ();
					StopBigVideo ();
				}
			}

			if (this.tile != null)
			{
				this.tile.Dispose ();
			}

			if (this.transients != null)
			{
				this.transients = null;
			}

			if (this.separate != null)
			{
				this.separate.Dispose ();
			}
		}

		public event ChangeEventHandler ItemChanged;

		#region sound

		/// <summary>
		/// Plays each waveform written to the sound key; removals carry nothing to play.
		/// </summary>
		private void soundSub_Notified (object sender, SubscriptionEventArgs e)
		{
			if (e.Reason != SubscriptionNotification.Removed)
			{
				this.spkr.Play (e.Value as IWaveform);
			}
		}

		#endregion

		#region Alert 

		private void ownerAwareness_Notified (object sender, SubscriptionEventArgs e)
		{
			if (e.Reason != SubscriptionNotification.Removed)
			{
				OnOwnerAwarenessChanged (new EventArgs ());
			}
		}

		#endregion

		#region Image 

		/// <summary>
		/// The previous image is disposed before being replaced, so holders of the old Image must
		/// not use it after a new snapshot arrives.
		/// </summary>
		private void imageSub_Notified (object sender, SubscriptionEventArgs e)
		{
			if (e.Reason != SubscriptionNotification.Removed)
			{
				Image oldImage = image;
				this.image = e.Value as Image;
				if (oldImage != null)
				{
					oldImage.Dispose ();
				}
				OnImageChanged (new EventArgs ());
			}
		}

		public event EventHandler ImageChanged;

		protected virtual void OnImageChanged (EventArgs e)
		{
			if (this.ImageChanged != null)
			{
				ImageChanged (this, e);
			}
		} 

		/// <summary>
		/// Runs only on a master with a camera. A count of 0 stops the large feed, and any other
		/// count starts it only while big video is allowed.
		/// </summary>
		private void bigImageRequestSub_Notified (object sender, SubscriptionEventArgs e)
		{
			if (e.Reason != SubscriptionNotification.Removed)
			{
				if ((int)e.Value == 0)
				{
					StopBigVideo ();
				}
				else
				{
					if (AllowBigVideo)
					{
						StartBigVideo ();
					}
				}
			}
		}
		
		public event EventHandler OwnerAwarenessChanged;

		protected virtual void OnOwnerAwarenessChanged (EventArgs e)
		{
			if (this.OwnerAwarenessChanged != null)
			{
				OwnerAwarenessChanged (this, e);
			}
		} 

		public event EventHandler AllowBigVideoChanged;

		protected virtual void OnAllowBigVideoChanged (EventArgs e)
		{
			if (this.AllowBigVideoChanged != null)
			{
				AllowBigVideoChanged (this, e);
			}
		} 

		/// <summary>
		/// Big image updates are forwarded only while the owner allows big video.
		/// </summary>
		private void bigImageSub_Notified (object sender, SubscriptionEventArgs e)
		{
			if (AllowBigVideo && (e.Reason != SubscriptionNotification.Removed))
			{
				OnBigImageChanged (new EventArgs ());
			}
		}

		public event EventHandler BigImageChanged;

		protected virtual void OnBigImageChanged (EventArgs e)
		{
			if (this.BigImageChanged != null)
			{
				BigImageChanged (this, e);
			}
		} 

		#endregion

		#region Status

		/// <summary>
		/// ItemChanged is raised even when the status key is removed; StatusChanged only when it
		/// has a value.
		/// </summary>
		private void activitySub_Notified (object sender, SubscriptionEventArgs e)
		{
			if (e.Reason != SubscriptionNotification.Removed)
			{
				OnStatusChanged (new EventArgs ());
			}

			OnItemChanged (new ChangeEventArgs (30));
		}

		public event EventHandler StatusChanged;

		protected virtual void OnStatusChanged (EventArgs e)
		{
			if (this.StatusChanged != null)
			{
				StatusChanged (this, e);
			}
		} 

		#endregion

		#region Picture

		private void pictureSub_Notified (object sender, SubscriptionEventArgs e)
		{
			if (e.Reason != SubscriptionNotification.Removed)
			{
				OnPictureChanged (new EventArgs ());
			}

			OnItemChanged (new ChangeEventArgs (60));
		}

		public event EventHandler PictureChanged;

		protected virtual void OnPictureChanged (EventArgs e)
		{
			if (this.PictureChanged != null)
			{
				PictureChanged (this, e);
			}
		} 

		#endregion

		#region Message

		private void messageSub_Notified (object sender, SubscriptionEventArgs e)
		{
			if (e.Reason != SubscriptionNotification.Removed)
			{
				OnMessageChanged (new EventArgs ());
			}

			OnItemChanged (new ChangeEventArgs (40));
		}

		public event EventHandler MessageChanged;

		protected virtual void OnMessageChanged (EventArgs e)
		{
			if (this.MessageChanged != null)
			{
				MessageChanged (this, e);
			}
		} 
		#endregion

		#region Nimbus

		/// <summary>
		/// Nimbus below 90, the value VideoAwareness returns, drops to still mode and stops the
		/// master's camera. At 90 or above, a master with a camera restarts it if needed and sets
		/// its frame rate to 1/(115 - nimbus): a nimbus of 100 gives 1/15 and a nimbus of 90 gives
		/// 1/25.
		/// </summary>
		private void nimbusSub_Notified (object sender, SubscriptionEventArgs e)
		{
			if ((e.Reason != SubscriptionNotification.Removed) && (e.Value != null))
			{
				nimbus = (int)e.Value;
				OnNimbusChanged (new EventArgs ());

				if (nimbus < 90)
				{
					if (master)
					{
						StopVideo ();
					}

					VideoMode = false;
				}
				else
				{
					if (master && CameraAvailable)
					{
						if (camera == null)
						{
							StartVideo ();
						}

						camera.FrameRate = 1f / (115-nimbus);
					}
					VideoMode = true;
				}
			}
		}

		public event EventHandler NimbusChanged;

		/// <summary>
		/// The tile is updated before listeners run, so they see a tile that already matches the
		/// new nimbus.
		/// </summary>
		protected virtual void OnNimbusChanged (EventArgs e)
		{
			this.tile.Nimbus = this.Nimbus;

			if (NimbusChanged != null)
			{
				NimbusChanged(this, e);
			}
		} 
		#endregion

		#region Name and Colour

		/// <summary>
		/// Caches the new focus and passes it on to the tile through OnFocusChanged; removals and
		/// null values are ignored.
		/// </summary>
		private void focusSub_Notified (object sender, SubscriptionEventArgs e)
		{
			if ((e.Reason != SubscriptionNotification.Removed) && (e.Value != null))
			{
				focus = (int)e.Value;
				OnFocusChanged (new EventArgs ());
			}
		}

		public event EventHandler NameChanged;

		protected virtual void OnNameChanged (EventArgs e)
		{
			if (NameChanged != null)
			{
				NameChanged (this, e);
			}
		} 

		protected virtual void OnItemChanged (ChangeEventArgs e)
		{
			if (ItemChanged != null)
			{
				ItemChanged (this, e);
			}
		} 

		public event EventHandler FocusChanged;

		protected virtual void OnFocusChanged (EventArgs e)
		{
			this.tile.UserFocus = this.UserFocus;

			if (FocusChanged != null)
			{
				FocusChanged (this, e);
			}
		} 
	
		#endregion

		#region Alert

		/// <summary>
		/// On the master, allowing big video starts the feed only if someone has already asked for
		/// it, and disallowing it always stops the feed. Viewers only get the event.
		/// </summary>
		private void allowBigVideoSub_Notified (object sender, SubscriptionEventArgs e)
		{
			if (master)
			{
				if (this.AllowBigVideo && this.NumVideoRequests > 0)
				{
					StartBigVideo ();
				}
				else if (!this.AllowBigVideo)
				{
					StopBigVideo ();
				}
			}

			OnAllowBigVideoChanged (new System.EventArgs ());
		}

		/// <summary>
		/// The noise plays only when the value written by SendAlert is this item's owner key.
		/// Removing the key afterwards clears it for the next alert, and the Removed notification
		/// that follows is filtered out by the first test.
		/// </summary>
		private void alertSub_Notified (object sender, SubscriptionEventArgs e)
		{
			if (e.Reason != SubscriptionNotification.Removed)
			{
				string ownerKey = (sd[path] as Map) ["owner"] as string;

				if (sd [alertPath].ToString () == ownerKey)
				{
					this.tile.MakeNoise ();
					sd.Remove (alertPath);
				}
				
				OnAlertChanged (new EventArgs ());
			}
		}

		public event EventHandler AlertChanged;

		protected virtual void OnAlertChanged (EventArgs e)
		{
			if (this.AlertChanged != null)
			{
				AlertChanged (this, e);
			}
		} 

		#endregion

		/// <summary>
		/// Each flag is stored as a string; a missing entry converts to false, while text other
		/// than a boolean word makes Convert throw. When event questions or logging are on, each
		/// missing log key is seeded with an empty entry (999 for nimbus) so the key exists before
		/// the first real change. The tile is rebuilt last so it reflects the new flags.
		/// </summary>
		private void iniCBSub_SubscriptionChanged (object sender, SubscriptionChangedEventArgs e)
		{
			Map awareMap = sd ["/inicb"] as Map;
					displayAwareness = System.Convert.ToBoolean (awareMap ["displayAwareness"] as string);
					displayAlertButton = System.Convert.ToBoolean (awareMap ["displayAlertButton"]as string);
					questionsbyEvent = System.Convert.ToBoolean (awareMap ["questionsbyEvent"] as string);
					loggingInSD = System.Convert.ToBoolean (awareMap ["loggingInSD"] as string);

					if (this.isEventQuestions || this.isLogSD)
					{
						statusLogPath = this.placeKey + "/status_item";
						pictureLogPath = this.placeKey + "/picture_item";
						nimbusLogPath = this.placeKey + this.OwnerKey + "/nimbus_item";
						messageLogPath = this.placeKey + "/message_item";
						alertLogPath = this.placeKey + "/alert_item";
						invitationLogPath = this.placeKey + this.currentUserKey + "/invitation_item";
				
						if (!sd.Contains(statusLogPath))
						{
							this.logStatusChange(string.Empty);
						}
						if (!sd.Contains(pictureLogPath))
						{
							this.logPictureChange(string.Empty);
						}
						if (!sd.Contains(nimbusLogPath))
						{
							this.logNimbusChange(999);
						}
						if (!sd.Contains(messageLogPath))
						{
							this.logMessageChange(string.Empty);
						}
						if (!sd.Contains(alertLogPath))
						{
							this.logAlertChange(string.Empty, string.Empty);
						}
						if (!sd.Contains(invitationLogPath))
						{
							this.logInvitationChange(string.Empty, string.Empty, string.Empty);
						}
					}

			this.tile.SetupTile();				
		}
		
		/// <summary>
		/// Closing the full window gives up one big-video request and allows SeparateItem to open
		/// another.
		/// </summary>
		private void separate_Closed (object sender, EventArgs e)
		{
			this.ReleaseBigVideo ();
			this.separate = null;
		}
		
		private void t_Disposed (object sender, EventArgs e)
		{
			this.transients.Remove (sender);
		}

		/// <summary>
		/// Only an "Online" status is switched automatically, so a status the user chose by hand is
		/// left alone.
		/// </summary>
		private void idle_InputIdle (object sender, EventArgs e)
		{
			if (this.Status == "Online")
			{
				this.autoAway = true;
				this.Status = "Away";
			}
		}

		/// <summary>
		/// Restores "Online" only after an automatic Away; for example, Online becomes Away on idle
		/// and then Online again on input, while a hand-set Away stays.
		/// </summary>
		private void idle_InputActive (object sender, EventArgs e)
		{
			if (this.autoAway)
			{
				this.Status = "Online";
				this.autoAway = false;
			}
		}

		/// <summary>
		/// With a working camera, or while no picture has been published yet, the frame is fitted
		/// to 150x79, compressed and written to the snapshot key, and the once-flag is reset.
		/// Otherwise the owner's picture buffer is copied into the snapshot key once, until a live
		/// frame resets the flag.
		/// </summary>
		private void camera_Captured (IPhoto frame)
		{		
			if ((VideoConnected == true) || (!sd.Contains(picturePath)))
			{
				counter = 0;
				ScalePhoto (new Size (150, 79), frame);
			
				JPEG jpeg = new JPEGClass ();
				Collabrary.Buffer buffer = jpeg.Compress (frame);
				sd [imagePath] = buffer;
			}
			else
			{
				if(counter == 0)
				{
					counter = 1;
					sd[imagePath] = sd[picturePath];
				}
			}
		}

		/// <summary>
		/// Video mode follows the device state, and a reconnect republishes the current frame at
		/// once.
		/// </summary>
		private void camera_DeviceChanged (bool Connected)
		{
			VideoMode = Connected;
			if (Connected)
			{
				UpdateCamera ();
			}
		}

		public void UpdateCamera ()
		{
			camera_Captured (camera.Frame);
		}

		/// <summary>
		/// Logs the current user as inviter and the owner as invitee before showing the invite
		/// form.
		/// </summary>
		public void ShowInvite ()
		{
			InviteForm iForm = new InviteForm(sd, this.placeKey, this.OwnerKey, this.currentUserKey);
			logInvitationChange(this.currentUserKey, this.OwnerKey, this.placeKey);
			iForm.Show();
		}

		/// <summary>
		/// Large-feed frames are fitted to a 200x200 box and written to bigImagePath, where
		/// bigImageSub forwards them to viewers.
		/// </summary>
		private void bigCamera_Captured (IPhoto Frame)
		{		
			ScalePhoto (new Size (200, 200), Frame);

			JPEG jpeg = new JPEGClass ();
			Collabrary.Buffer buffer = jpeg.Compress (Frame);
			sd [bigImagePath] = buffer;
		}

		public void SendAudio (IWaveform samples)
		{
			sd [soundPath] = samples;
		}

		private void testTmr_Tick(object sender, System.EventArgs e)
		{
			this.counter ++;
		}

		/// <summary>
		/// Writes the sender's key into the owner's alert key in this place; the owner's own view
		/// of the sender rings because its alertSub watches that key and matches its owner.
		/// </summary>
		public void SendAlert ()
		{
			string ownerKey = (sd [path] as Map) ["owner"] as string;
			sd [this.placeKey + "/" + ownerKey + "/alert"] = currentUserKey;
			logAlertChange(ownerKey, currentUserKey);									//for logging in sd
		}
		
		//for logging in sd
		public void logPictureChange( string pathPicture)
		{
			// Unlike the other log methods, this record carries the place key instead of the item
			// type and id. Any exception is swallowed, so a failed log never interrupts the
			// caller.
			try 
			{
			GroupLab.Networking.Map mapPresence = this.sd[this.path] as GroupLab.Networking.Map;
			string ownerId = mapPresence["owner"] as string;
			string ownerName = this.sd[ownerId] as string;
			GroupLab.Networking.Map presenceLogMap = new GroupLab.Networking.Map();
			presenceLogMap.Add("place", this.placeKey);
			presenceLogMap.Add("type", "Presence");
			presenceLogMap.Add("person", this.OwnerName);	
			presenceLogMap.Add("personid", this.OwnerKey);
			presenceLogMap.Add("owner", ownerName);
			presenceLogMap.Add("ownerid", ownerId);
			presenceLogMap.Add("picture", pathPicture);

			sd[this.pictureLogPath ] = presenceLogMap;
			}catch (System.Exception ){;}
		}		

		//for logging in sd
		public void logStatusChange( string status)
		{
			// Each log method in this group builds a new Map with its own fields followed by the
			// item's type, its key, the owner's name and key, and writes it over the previous
			// record at its log key. Any exception, such as a missing item Map, is swallowed.
			try
			{						
			GroupLab.Networking.Map presenceLogMap = new GroupLab.Networking.Map();
			presenceLogMap.Add("status", status);
			GroupLab.Networking.Map mapPresence = this.sd[this.path] as GroupLab.Networking.Map;
			string type = mapPresence["type"] as string;
			string id = this.path;
			string ownerId = mapPresence["owner"] as string;
			string ownerName = this.sd[ownerId] as string;
			string personId = this.OwnerKey;
			string personName = this.OwnerName;
			presenceLogMap.Add("type", type);
			presenceLogMap.Add("id", id);	
			presenceLogMap.Add("person", personName);	
			presenceLogMap.Add("personid", personId);
			presenceLogMap.Add("ownerid", ownerId);
			presenceLogMap.Add("owner", ownerName);
			this.sd[this.statusLogPath ] = presenceLogMap;
			}catch (System.Exception ){;}			
		}		

		//for logging in sd
		public void logNimbusChange( int nimbus)
		{
			// The nimbus record goes to a key built from the place and owner, so each owner has
			// its own nimbus log.
			try
			{
			GroupLab.Networking.Map presenceLogMap = new GroupLab.Networking.Map();
			presenceLogMap.Add("nimbus", nimbus);
			GroupLab.Networking.Map mapPresence = this.sd[this.path] as GroupLab.Networking.Map;
			string type = mapPresence["type"] as string;
			string id = this.path;
			string ownerId = mapPresence["owner"] as string;
			string ownerName = this.sd[ownerId] as string;
			string personId = this.OwnerKey;
			string personName = this.OwnerName;
			presenceLogMap.Add("type", type);
			presenceLogMap.Add("id", id);	
			presenceLogMap.Add("person", personName);	
			presenceLogMap.Add("personid", personId);
			presenceLogMap.Add("ownerid", ownerId);
			presenceLogMap.Add("owner", ownerName);
			sd[this.nimbusLogPath ] = presenceLogMap;
			}catch (System.Exception ){;}			
		}			

		//for logging in sd
		public void logMessageChange( string msg)
		{
			try
			{			
			GroupLab.Networking.Map presenceLogMap = new GroupLab.Networking.Map();
			presenceLogMap.Add("message", msg);	
        	GroupLab.Networking.Map mapPresence = this.sd[this.path] as GroupLab.Networking.Map;
			string type = mapPresence["type"] as string;
			string id = this.path;
			string ownerId = mapPresence["owner"] as string;
			string ownerName = this.sd[ownerId] as string;
			string personId = this.OwnerKey;
			string personName = this.OwnerName;
			presenceLogMap.Add("type", type);
			presenceLogMap.Add("id", id);	
			presenceLogMap.Add("person", personName);	
			presenceLogMap.Add("personid", personId);
			presenceLogMap.Add("ownerid", ownerId);
			presenceLogMap.Add("owner", ownerName);

			this.sd[this.messageLogPath ] = presenceLogMap;
			}catch (System.Exception ){;}			
		}					

		//for logging in sd
		public void logAlertChange( string to, string from)
		{
			// The alert record notes the recipient and the sender; SendAlert passes the owner as
			// recipient and the current user as sender.
			try 
			{			
			GroupLab.Networking.Map presenceLogMap = new GroupLab.Networking.Map();
			presenceLogMap.Add("to",  to);	
			presenceLogMap.Add("from",  from);	
     		GroupLab.Networking.Map mapPresence = this.sd[this.path] as GroupLab.Networking.Map;
			string type = mapPresence["type"] as string;
			string id = this.path;
			string ownerId = mapPresence["owner"] as string;
			string ownerName = this.sd[ownerId] as string;
			string personId = this.OwnerKey;
			string personName = this.OwnerName;
			presenceLogMap.Add("type", type);
			presenceLogMap.Add("id", id);	
			presenceLogMap.Add("person", personName);	
			presenceLogMap.Add("personid", personId);
			presenceLogMap.Add("ownerid", ownerId);
			presenceLogMap.Add("owner", ownerName);


			this.sd[this.alertLogPath ] = presenceLogMap;
			}catch (System.Exception ){;}			
		}						

		//for logging in sd
		public void logInvitationChange( string inviter, string invitee, string place)
		{
			// The invitation record is keyed by place and current user, so each user keeps one
			// latest invitation record per place.
			try 
			{			
			GroupLab.Networking.Map presenceLogMap = new GroupLab.Networking.Map();
			presenceLogMap.Add("inviter",  inviter);	
			presenceLogMap.Add("invitee",  invitee);	
			presenceLogMap.Add("place",  place);				
			GroupLab.Networking.Map mapPresence = this.sd[this.path] as GroupLab.Networking.Map;
			string type = mapPresence["type"] as string;
			string id = this.path;
			string ownerId = mapPresence["owner"] as string;
			string ownerName = this.sd[ownerId] as string;
			string personId = this.OwnerKey;
			string personName = this.OwnerName;
			presenceLogMap.Add("type", type);
			presenceLogMap.Add("id", id);	
			presenceLogMap.Add("person", personName);	
			presenceLogMap.Add("personid", personId);
			presenceLogMap.Add("ownerid", ownerId);
			presenceLogMap.Add("owner", ownerName);

			this.sd[this.invitationLogPath] = presenceLogMap;
			}catch (System.Exception ){;}			
		}						

	}
}
