/*
 * Shows one presence as a WinForms tile with a name strip, a message label and a picture, sized
 * and filled according to an awareness level. Awareness is nimbus times focus over 100, with a
 * floor of 5, and it becomes the tile's height in pixels. RefreshView compares it with the
 * presence's thresholds to choose which parts show and how they dock. The constructor subscribes
 * to the presence's change events and Dispose detaches them. SetupTile optionally adds an
 * owner-awareness bar over the name. MakeNoise flashes the tile's colours from a background
 * thread, handing each colour change to the UI thread.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace PresenceItem
{
    public class PresenceTile : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.Label messageLbl;
        private System.Windows.Forms.PictureBox pictureBox;
        
        private PresenceItem presence;
        private System.Windows.Forms.Panel nameStatusPanel;
        private System.Windows.Forms.Label nameLbl;
        private Image onlinePicture, awayPicture, busyPicture;

        /// <summary>
        /// Focus and nimbus both start at 100 and are multiplied together in Awareness, so at the
        /// defaults awareness is 100.
        /// </summary>
        private int focus;
        private System.Windows.Forms.Label ownerAwarenessLbl;
        private int nimbus;
        private bool alwaysPicture;

        public PresenceTile(PresenceItem presence)
        {
            // Required designer Variable.
            this.InitializeComponent();

            this.focus = 100;
            this.nimbus = 100;
            
            this.presence = presence;

            // Without a camera the tile always uses the still picture instead of the live image
            // once awareness reaches the picture stage.
            this.alwaysPicture = !this.presence.CameraAvailable;

            this.presence.MessageChanged += new EventHandler( this.presence_MessageChanged );
            this.presence.ImageChanged += new EventHandler( this.presence_ImageChanged );
            this.presence.PictureChanged += new EventHandler(this.presence_PictureChanged);
            this.presence.StatusChanged += new EventHandler(this.presence_StatusChanged);
            this.presence.NameChanged += new EventHandler(presence_NameChanged);

            string binPath = Assembly.GetExecutingAssembly().Location;
            DirectoryInfo parent = Directory.GetParent( binPath );

            this.nameStatusPanel.Visible = true; 
            this.nameStatusPanel.Dock = DockStyle.Top;
            this.nameStatusPanel.Height = 12;

            this.nameLbl.Text = this.presence.OwnerName;

            this.messageLbl.Visible = true;
            this.messageLbl.Dock = DockStyle.Bottom;
            this.messageLbl.Height = 25;
            this.messageLbl.Text = this.presence.Message;

            this.pictureBox.Visible = true;
            this.pictureBox.Dock = DockStyle.Fill;
            // The old image is held and disposed only after the box has the new one, so the box
            // never shows a disposed image.
            Image prevImage = pictureBox.Image;
            this.pictureBox.Image = this.presence.GetImage( this.pictureBox.Size );
            if ( prevImage != null )
            {
                prevImage.Dispose();
            }
            this.pictureBox.BringToFront();
        }

        public void SetupTile()
        {
            // Only non-master tiles whose presence displays awareness get the bar; for others
            // SetupTile leaves the tile unchanged.
            if ( !presence.Master && presence.IsDisplayAwareness )
            {
                // The bar takes the name label's place and colours, so it reads as a darker fill
                // over the name whose width UpdateOwnerAwarenessLbl sets.
                ownerAwarenessLbl.Location = nameLbl.Location;
                ownerAwarenessLbl.Name = "ownerAwarenessLbl";
                ownerAwarenessLbl.TabIndex = 5;
                ownerAwarenessLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                this.Controls.Add( ownerAwarenessLbl );

                ownerAwarenessLbl.BackColor = presence.Colour.DarkColour;
                ownerAwarenessLbl.ForeColor = presence.Colour.BaseColour;
                this.presence.OwnerAwarenessChanged += new EventHandler( presence_OwnerAwarenessChanged );
                nameLbl.SizeChanged += new EventHandler( nameLbl_SizeChanged );
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }

            if ( this.presence != null )
            {
                // The same handlers attached in the constructor and SetupTile are detached, so the
                // presence no longer holds this tile.
                this.presence.MessageChanged -= new EventHandler( this.presence_MessageChanged );
                this.presence.ImageChanged -= new EventHandler( this.presence_ImageChanged );
                this.presence.PictureChanged -= new EventHandler(this.presence_PictureChanged);
                this.presence.StatusChanged -= new EventHandler(this.presence_StatusChanged);
                this.presence.NameChanged -= new EventHandler(this.presence_NameChanged);
                // SetupTile's handler too; detaching one that was never attached does nothing.
                this.presence.OwnerAwarenessChanged -= new EventHandler( this.presence_OwnerAwarenessChanged );
            }

            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.nameLbl = new System.Windows.Forms.Label();
            this.messageLbl = new System.Windows.Forms.Label();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.nameStatusPanel = new System.Windows.Forms.Panel();
            this.ownerAwarenessLbl = new System.Windows.Forms.Label();
            this.nameStatusPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // nameLbl
            // 
            this.nameLbl.BackColor = System.Drawing.Color.SkyBlue;
            this.nameLbl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.nameLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.nameLbl.ForeColor = System.Drawing.Color.Black;
            this.nameLbl.Location = new System.Drawing.Point(0, 0);
            this.nameLbl.Name = "nameLbl";
            this.nameLbl.Size = new System.Drawing.Size(150, 10);
            this.nameLbl.TabIndex = 0;
            this.nameLbl.Text = "<name>";
            this.nameLbl.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // messageLbl
            // 
            this.messageLbl.BackColor = System.Drawing.Color.SkyBlue;
            this.messageLbl.Font = new System.Drawing.Font("Tahoma", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.messageLbl.ForeColor = System.Drawing.Color.Black;
            this.messageLbl.Location = new System.Drawing.Point(0, 80);
            this.messageLbl.Name = "messageLbl";
            this.messageLbl.Size = new System.Drawing.Size(100, 20);
            this.messageLbl.TabIndex = 1;
            this.messageLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // pictureBox
            // 
            this.pictureBox.Location = new System.Drawing.Point(0, 20);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(100, 60);
            this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox.TabIndex = 2;
            this.pictureBox.TabStop = false;
            this.pictureBox.Click += new System.EventHandler(this.pictureBox_Click);
            this.pictureBox.SizeChanged += new System.EventHandler(this.pictureBox_SizeChanged);
            // 
            // nameStatusPanel
            // 
            this.nameStatusPanel.Controls.Add(this.nameLbl);
            this.nameStatusPanel.Location = new System.Drawing.Point(0, 0);
            this.nameStatusPanel.Name = "nameStatusPanel";
            this.nameStatusPanel.Size = new System.Drawing.Size(150, 10);
            this.nameStatusPanel.TabIndex = 4;
            // 
            // PresenceTile
            // 
            this.BackColor = System.Drawing.Color.SkyBlue;
            this.Controls.Add(this.nameStatusPanel);
            this.Controls.Add(this.pictureBox);
            this.Controls.Add(this.messageLbl);
            this.Name = "PresenceTile";
            this.Size = new System.Drawing.Size(150, 100);
            this.nameStatusPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Setting focus reruns RefreshView at once, which can resize the tile and change which
        /// parts are visible.
        /// </summary>
        public int UserFocus
        {
            get { return this.focus; }
            set
            {
                this.focus = value;
                this.RefreshView();
            }
        }

        /// <summary>
        /// Setting nimbus has the same effect as setting UserFocus.
        /// </summary>
        public int Nimbus
        {
            get { return this.nimbus; }
            set
            {
                this.nimbus = value;
                this.RefreshView();
            }
        }

        public int Awareness
        {
            get
            {
                // The product is taken in float and truncated, e.g. nimbus 80 and focus 50 give
                // 40, while nimbus 100 and focus 3 give 3, raised to 5.
                int awareness = (int)((float)Nimbus * UserFocus / 100.0f);
                if ( awareness < 5 )
                {
                    awareness = 5;
                }
                return awareness;
            }
        }


        /// <summary>
        /// Layout is suspended while docking, visibility and sizes change, and ResumeLayout(true)
        /// applies them in one pass.
        /// </summary>
        private void RefreshView()
        {
            SuspendLayout();

            // The tile's height equals awareness, so awareness 100 matches the 100-pixel designer
            // height.
            this.Height = this.Awareness;

            // Each band is half-open, [lower, higher), and the bands are tested in order; any
            // awareness outside the first three bands, including one below StatusAwareness,
            // reaches the two picture branches.
            if (AwarenessBetween( presence.StatusAwareness, presence.NameAwareness ) )
            {
                // no information
                this.nameLbl.Text = String.Empty;
                this.nameStatusPanel.Dock = DockStyle.Fill;
                this.messageLbl.Visible = false;
                this.pictureBox.Visible = false;
            }
            else if (AwarenessBetween( presence.NameAwareness, presence.MessageAwareness ) )
            {
                this.nameStatusPanel.Visible = true;
                this.nameLbl.Text = presence.OwnerName;
                this.nameStatusPanel.Dock = DockStyle.Fill;

                this.messageLbl.Visible = false;
                this.pictureBox.Visible = false;
            }
            else if ( AwarenessBetween( presence.MessageAwareness, presence.PictureAwareness ) )
            {
                this.nameStatusPanel.Dock = DockStyle.Fill;
                this.nameStatusPanel.Height = 10;
                this.nameLbl.Text = presence.OwnerName;
                this.messageLbl.Visible = true;
                this.messageLbl.Dock = DockStyle.Bottom;
                this.messageLbl.Height = CalculateMessageHeight();
                this.messageLbl.Text = presence.Message;
                this.nameStatusPanel.BringToFront();
                this.pictureBox.Visible = false;
            }
            else if ( presence.VideoMode == false || alwaysPicture )
            {
                this.nameStatusPanel.Visible = true;
                this.nameStatusPanel.Dock = DockStyle.Top;
                this.nameStatusPanel.Height = 10;
                this.messageLbl.Visible = true;
                this.messageLbl.Dock = DockStyle.Bottom;
                this.messageLbl.Height = CalculateMessageHeight();
                this.pictureBox.Visible = true;
                this.pictureBox.Dock = DockStyle.Fill;
                this.pictureBox.Image = this.presence.GetPicture( this.pictureBox.Size );
                this.pictureBox.BringToFront();
            }
            else
            {
                // Live-image stage: the image is fetched at the picture box's current size and the
                // old one is disposed after the swap.
                this.nameStatusPanel.Visible = true;
                this.nameStatusPanel.Dock = DockStyle.Top;
                this.messageLbl.Visible = true;
                this.messageLbl.Height = CalculateMessageHeight();
                this.pictureBox.Visible = true;
                Image prevImage = pictureBox.Image;
                this.pictureBox.Image = presence.GetImage(pictureBox.Size);
                if ( prevImage != null )
                {
                    prevImage.Dispose();
                }
                this.pictureBox.BringToFront();
            }

            // The bar is raised again so the redocked name strip does not cover it.
            if ( presence.IsDisplayAwareness && !presence.Master)
            {
                ownerAwarenessLbl.BringToFront();
            }

            ResumeLayout( true );
        }

        /// <summary>
        /// Estimates the message's height, assuming 7-pixel glyphs with a 1-pixel gap between them
        /// and 10 pixels per line, capped at two lines.
        /// </summary>
        private int CalculateMessageHeight()
        {
            int messageLength = this.presence.Message.Length;
            // For 20 characters this is 140 + 19 = 159 pixels, which exceeds a 150-pixel tile and
            // gives 2 lines, 20 pixels; an empty message gives -1, so 0 lines and height 0.
            int charsWidth = ( messageLength * 7 ) + ( messageLength - 1 ); // each letter has an empty pixel on its right
            int numLines = 0;

            if ( charsWidth > this.Width )
            {
                numLines = 2;
            }
            else if ( charsWidth > 0 )
            {
                numLines = 1;
            }

            return ( numLines * 10 );
        }

        /// <summary>
        /// True when awareness is at least lower and strictly below higher, e.g. (60, 90) holds for
        /// 60 but not for 90.
        /// </summary>
        private bool AwarenessBetween( int lower, int higher )
        {
            return ( this.Awareness >= lower ) && ( this.Awareness < higher );
        }

        private void presence_MessageChanged( object sender, EventArgs e )
        {
            this.messageLbl.Text = this.presence.Message;
            this.messageLbl.Height = this.CalculateMessageHeight();
        }

        /// <summary>
        /// Changes to the live image are only fetched at awareness 90 or above; below that the box
        /// is left alone.
        /// </summary>
        private void presence_ImageChanged( object sender, EventArgs e )
        {
            if ( this.Awareness >= 90 )
            {
                Image prevImage = pictureBox.Image;
                this.pictureBox.Image = this.presence.GetImage( this.pictureBox.Size );
                if ( prevImage != null )
                {
                    prevImage.Dispose();
                }
            }
        }

        private void presence_PictureChanged( object sender, EventArgs e )
        {
            // The still picture is refreshed only for awareness from 60 up to 89.
            if ( this.AwarenessBetween( 60, 90 ) )
            {
                this.pictureBox.Image = this.presence.GetPicture( this.pictureBox.Size );
            }
        }


        private void presence_StatusChanged(object sender, EventArgs e)
        {
            // Any status other than exactly "Online" uses the away colour, so the else-if is
            // simply the complement.
            if (presence.Status != "Online")
            {
                nameLbl.BackColor = presence.Colour.AwayColour;
                messageLbl.BackColor = presence.Colour.AwayColour;
                pictureBox.BackColor = presence.Colour.AwayColour;
                nameStatusPanel.BackColor = presence.Colour.AwayColour;
            }
            else if (presence.Status == "Online")
            {
                OnlineColour();
            }
            
            if ( !presence.Master && presence.IsDisplayAwareness )
            {
                // The owner-awareness bar is shown only while the presence is online.
                ownerAwarenessLbl.Visible = (presence.Status == "Online");
            }
        }

        /// <summary>
        /// Public so the tile's owner can restore the normal presence colour on all four areas.
        /// </summary>
        public void OnlineColour()
        {
            nameLbl.BackColor = presence.Colour.PresenceColour;
            messageLbl.BackColor = presence.Colour.PresenceColour;
            pictureBox.BackColor = presence.Colour.PresenceColour;
            nameStatusPanel.BackColor = presence.Colour.PresenceColour;
        }

        private Image GetStatusImage()
        {
            // "On the Phone" and "Busy" share the busy picture; every status except "Online" and
            // those two gets the away picture.
            switch(presence.Status)
            {
                case "Online":
                {
                    return onlinePicture;
                }
                case "On the Phone":
                case "Busy":
                {
                    return busyPicture;
                }
                default:
                {
                    return awayPicture;
                }
            }
        }

        /// <summary>
        /// Reruns the full layout so height and visible parts follow the new nimbus.
        /// </summary>
        private void presence_NimbusChanged( object sender, EventArgs e )
        {
            this.RefreshView();
        }

        /// <summary>
        /// Refetches at the box's new size, the live image for awareness 90 to 100 and the still
        /// picture for 60 to 89; awareness of 101 or more matches neither band and keeps the
        /// current image.
        /// </summary>
        private void pictureBox_SizeChanged( object sender, EventArgs e )
        {
            if ( this.AwarenessBetween( 90, 101 ) )
            {
                Image prevImage = pictureBox.Image;
                this.pictureBox.Image = this.presence.GetImage( this.pictureBox.Size );
                if ( prevImage != null )
                {
                    prevImage.Dispose();
                }
            }
            else if ( this.AwarenessBetween( 60, 90 ) )
            {
                pictureBox.Image = this.presence.GetPicture( this.pictureBox.Size );
            }
        }

        /// <summary>
        /// Reruns the full layout so height and visible parts follow the new focus.
        /// </summary>
        private void presence_FocusChanged( object sender, EventArgs e )
        {
            this.RefreshView();
        }

        private void pictureBox_Click( object sender, EventArgs e )
        {
            // allow click on master user tile only if awareness reached picture stage
            if ( this.presence.Master && ( Awareness >= 90 ) )
            {
                this.presence.UpdateCamera(); // get another picture
            }
        }

       

        private void presence_NameChanged(object sender, EventArgs e)
        {
            this.nameLbl.Text = this.presence.OwnerName;
        }

        private void presence_OwnerAwarenessChanged(object sender, EventArgs e)
        {
            this.UpdateOwnerAwarenessLbl();
        }

        /// <summary>
        /// The bar repeats the name's text and is sized as a percentage of the name label's width,
        /// e.g. owner awareness 40 over a 150-pixel label gives 60 pixels.
        /// </summary>
        private void UpdateOwnerAwarenessLbl()
        {
            ownerAwarenessLbl.Text = nameLbl.Text;

            // If reading owner awareness or computing the width throws, the bar falls back to the
            // label's full width instead of failing the event.
            try
            {
                int ownerAwareness = presence.OwnerAwareness;
                int nameLabelWidth = nameLbl.Width;

                int awarenessTextWidth = (int)( ( ownerAwareness / 100f ) * nameLabelWidth );
                ownerAwarenessLbl.Width = awarenessTextWidth;
            }
            catch ( Exception )
            {
                ownerAwarenessLbl.Width = nameLbl.Width;
            }
            
            // Matching the height keeps the bar aligned with the name text it covers.
            ownerAwarenessLbl.Height = nameLbl.Height;
            ownerAwarenessLbl.BringToFront();
        }

        /// <summary>
        /// Recomputes the bar whenever the name label is resized, since its width is a share of the
        /// label's width.
        /// </summary>
        private void nameLbl_SizeChanged( object sender, EventArgs e )
        {
            this.UpdateOwnerAwarenessLbl();
        }

        /// <summary>
        /// Setting this does not redraw the tile; it takes effect at the next RefreshView.
        /// </summary>
        public bool AlwaysPicture
        {
            get { return this.alwaysPicture; }
            set { this.alwaysPicture = value; }
        }

        public void MakeNoise()
        {
            // Blinking runs on its own thread so that its sleeps do not block the UI thread; the
            // colours themselves are set on the UI thread (see SetColours).
            Thread blink = new Thread( this.Blink );
            blink.Start();
        }

        /// <summary>
        /// Alternates red and yellow every 100 ms for 50 cycles, about ten seconds, then restores
        /// the colour the name label had when blinking began.
        /// </summary>
        private void Blink()
        {
            Color prevColour = nameLbl.BackColor;
            for ( int i = 0; i < 50; i++ )
            {
                SetColours( Color.Red );
                Thread.Sleep( 100 );
                SetColours( Color.Yellow );
                Thread.Sleep( 100 );
            }
            SetColours( prevColour );
        }

        /// <summary>
        /// Sets one colour on the name label, message label, picture box and name panel.
        /// </summary>
        private void SetColours( Color colour )
        {
            // The blink thread hands each change to the UI thread, which owns the controls. Once the
            // tile is disposed its handle is gone, BeginInvoke refuses, and the change is dropped.
            if ( this.InvokeRequired )
            {
                try
                {
                    // On the UI thread InvokeRequired is false, so the queued call falls through
                    // to the assignments below.
                    this.BeginInvoke( new Action<Color>( this.SetColours ), colour );
                }
                catch ( InvalidOperationException )
                {
                }
                return;
            }
            this.nameLbl.BackColor = colour;
            this.messageLbl.BackColor = colour;
            this.pictureBox.BackColor = colour;
            this.nameStatusPanel.BackColor = colour;
        }
    }
}
