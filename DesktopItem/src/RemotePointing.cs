/*
 * Shows an enlarged image of a remote desktop beside a chat panel, and lets the user drag a small
 * red marker over the image to send pointer positions to that desktop. The constructor asks the
 * desktop for the big image, sizes the picture to it, hooks mouse handlers on both the picture and
 * the marker, and replays the stored messages into the chat. SetImage runs again whenever the
 * desktop raises ImageChanged or MaxZoomChanged is called. The mouseDown flag is shared by the
 * picture and marker handlers, so a drag that starts on one and continues over the other keeps
 * sending positions.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using DesktopLib;
using GroupLab.Networking;

namespace DesktopItem
{
    /// <summary>
    /// The form for remote pointing.
    /// </summary>
    public class RemotePointing : Form
    {
        private PictureBox pictureBox1;
        private RichTextBox chatBox;
        private RichTextBox entryBox;
        private Button sendBtn;
        private Label updatedLbl;
        private Desktop desktop;
        private Label markerLbl;
        /// <summary>
        /// Set on a button press over the picture or marker and cleared on release over either;
        /// both MouseMove handlers send positions only while it is true.
        /// </summary>
        private bool mouseDown;

        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemotePointing"/> class.
        /// </summary>
        /// <param name="desktop">The desktop.</param>
        public RemotePointing(Desktop desktop)
        {
            InitializeComponent();

            this.desktop = desktop;
            this.mouseDown = false;

            Text = "Remote Pointing - " + this.desktop.OwnerName + " (" + this.desktop.PlaceName + ")";
            BackColor = this.desktop.Colour.BaseColour;
            sendBtn.ForeColor = this.desktop.Colour.BaseColour;
            sendBtn.BackColor = this.desktop.Colour.DarkColour;
            chatBox.BackColor = this.desktop.Colour.BaseColour;

            // Requested before the first SetImage, which reads the big image size and bitmap from
            // the desktop.
            this.desktop.RequestBigImage();
            SetImage();

            this.desktop.ImageChanged += new EventHandler(desktop_ImageChanged);

            this.pictureBox1.MouseDown += new MouseEventHandler(pictureBox1_MouseDown);
            this.pictureBox1.MouseMove += new MouseEventHandler(pictureBox1_MouseMove);
            this.pictureBox1.MouseUp += new MouseEventHandler(pictureBox1_MouseUp);

            // The marker is added to Controls before the picture, so it sits above it in z-order
            // and receives mouse events while under the cursor; these handlers keep a drag going
            // when the pointer is over the marker.
            this.markerLbl.MouseDown += new MouseEventHandler(markerLbl_MouseDown);
            this.markerLbl.MouseMove += new MouseEventHandler(markerLbl_MouseMove);
            this.markerLbl.MouseUp += new MouseEventHandler(markerLbl_MouseUp);

            this.desktop.CreateChatItem();
            this.entryBox.KeyUp += new KeyEventHandler(entryBox_KeyUp);

            // A null vector leaves the chat empty.
            GroupLab.Networking.SharedDictionary.Vector messages = this.desktop.GetAllMessages();
            if (messages != null)
            {
                int count = messages.Count;
                for (int i = 0; i < count; i++)
                {
                    Map message = messages[i] as Map;
                    UpdateText(message);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                // Removing the handler stops the desktop from calling SetImage on a disposed form.
                this.desktop.ImageChanged -= new EventHandler(desktop_ImageChanged);
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBox1 = new PictureBox();
            this.chatBox = new RichTextBox();
            this.entryBox = new RichTextBox();
            this.sendBtn = new Button();
            this.updatedLbl = new Label();
            this.markerLbl = new Label();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Cursor = Cursors.Default;
            this.pictureBox1.Location = new Point(208, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(800, 600);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // chatBox
            // 
            this.chatBox.Location = new Point(0, 0);
            this.chatBox.Name = "chatBox";
            this.chatBox.ReadOnly = true;
            this.chatBox.Size = new System.Drawing.Size(200, 456);
            this.chatBox.TabIndex = 1;
            this.chatBox.Text = "";
            // 
            // entryBox
            // 
            this.entryBox.Location = new Point(0, 456);
            this.entryBox.Name = "entryBox";
            this.entryBox.Size = new System.Drawing.Size(200, 104);
            this.entryBox.TabIndex = 2;
            this.entryBox.Text = "";
            // 
            // sendBtn
            // 
            this.sendBtn.Location = new Point(112, 568);
            this.sendBtn.Name = "sendBtn";
            this.sendBtn.Size = new System.Drawing.Size(88, 56);
            this.sendBtn.TabIndex = 3;
            this.sendBtn.Text = "Send";
            this.sendBtn.Click += new EventHandler(sendBtn_Click);
            // 
            // updatedLbl
            // 
            this.updatedLbl.Location = new Point(208, 608);
            this.updatedLbl.Name = "updatedLbl";
            this.updatedLbl.Size = new System.Drawing.Size(296, 16);
            this.updatedLbl.TabIndex = 4;
            this.updatedLbl.Text = "Last Updated:";
            // 
            // markerLbl
            // 
            this.markerLbl.BackColor = Color.Red;
            this.markerLbl.Location = new Point(816, 600);
            this.markerLbl.Name = "markerLbl";
            this.markerLbl.Size = new System.Drawing.Size(8, 8);
            this.markerLbl.TabIndex = 5;
            this.markerLbl.Visible = false;
            // 
            // RemotePointing
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(1008, 630);
            this.Controls.Add(this.updatedLbl);
            this.Controls.Add(this.markerLbl);
            this.Controls.Add(this.sendBtn);
            this.Controls.Add(this.entryBox);
            this.Controls.Add(this.chatBox);
            this.Controls.Add(this.pictureBox1);
            this.Name = "RemotePointing";
            this.Text = "RemotePointing";
            this.ResumeLayout(false);

        }
        #endregion

        private void SetImage()
        {
            int maxZoomLevel = this.desktop.MaxZoomLevel;
            System.Drawing.Size bigImageSize = this.desktop.GetBigImageSize();
            // Zoom interpolates linearly from canvas width to full size in ten steps. For example,
            // with canvas width 200 and image width 1000: rscale 0.2, dmscale 0.08, and zoom 5
            // gives 0.6, so w is 600; zoom 0 gives 200 and zoom 10 gives 1000.
            float rscale = (float)Desktop.SEPARATE_CANVAS_SIZE.Width / bigImageSize.Width;
            float mscale = 1f - rscale;
            float dmscale = mscale / 10f;

            int w = (int)(bigImageSize.Width * (rscale + maxZoomLevel * dmscale));
            int h = (int)(bigImageSize.Height * (rscale + maxZoomLevel * dmscale));

            // The form grows or shrinks by the same amount as the picture, so the margins around
            // it stay the same.
            if (w > pictureBox1.Width)
            {
                Width += (w - pictureBox1.Width);
                pictureBox1.Width = w;
            }
            else if (w < pictureBox1.Width)
            {
                Width -= (pictureBox1.Width - w);
                pictureBox1.Width = w;
            }
            if (h > pictureBox1.Height)
            {
                Height += (h - pictureBox1.Height);
                // updatedLbl sits just under the picture, so it follows the picture's bottom edge.
                updatedLbl.Location = new Point(updatedLbl.Location.X, updatedLbl.Location.Y + (h - pictureBox1.Height));
                pictureBox1.Height = h;
            }
            else if (h < pictureBox1.Height)
            {
                Height -= (pictureBox1.Height - h);
                updatedLbl.Location = new Point(updatedLbl.Location.X, updatedLbl.Location.Y - (pictureBox1.Height - h));
                pictureBox1.Height = h;
            }

            // The new image is assigned before the old one is disposed, so the picture box never
            // holds a disposed image.
            System.Drawing.Image oldImage = this.pictureBox1.Image;
            this.pictureBox1.Image = this.desktop.GetBigImage(new System.Drawing.Size(w, h));
            if (oldImage != null)
                oldImage.Dispose();

            updatedLbl.Text = "Last Updated: " + this.desktop.GetLastUpdated();
        }

        /// <summary>
        /// Sends the position as a whole-number percentage of the image size. For example, x 300 on
        /// a 600-wide image sends 50. The marker's top-left corner is placed at the pointer in form
        /// coordinates; only X needs the picture's offset because the picture's top is at 0.
        /// </summary>
        private void MoveTelepointer(int eX, int eY)
        {
            float percentX = (float)eX / this.pictureBox1.Image.Width;
            float percentY = (float)eY / this.pictureBox1.Image.Height;
            int scaledX = (int)(percentX * 100);
            int scaledY = (int)(percentY * 100);

            markerLbl.Location = new Point(eX + pictureBox1.Location.X, eY);
            this.desktop.SendMouseMove(scaledX, scaledY);
        }

        private void pictureBox1_MouseDown(object sender, MouseEventArgs e)
        {
            this.mouseDown = true;
            if (this.mouseDown && MouseInBounds(e.X, e.Y))
            {
                MoveTelepointer(e.X, e.Y);
                // The marker first appears on an in-bounds press, not on a move.
                this.markerLbl.Visible = true;
            }
        }

        private void pictureBox1_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.mouseDown && MouseInBounds(e.X, e.Y))
                MoveTelepointer(e.X, e.Y);
        }

        private void pictureBox1_MouseUp(object sender, MouseEventArgs e)
        {
            this.mouseDown = false;
        }

        private void markerLbl_MouseDown(object sender, MouseEventArgs e)
        {
            this.mouseDown = true;

            // Converts marker-local coordinates to picture coordinates. For example, with the
            // marker at (508, 100), the picture at X 208, and e at (3, 4), the result is (303,
            // 104).
            int x = e.X + this.markerLbl.Location.X - this.pictureBox1.Location.X;
            int y = e.Y + this.markerLbl.Location.Y;

            if (this.mouseDown && MouseInBounds(x, y))
            {
                MoveTelepointer(x, y);
                this.markerLbl.Visible = true;
            }
        }

        private void markerLbl_MouseMove(object sender, MouseEventArgs e)
        {
            int x = e.X + this.markerLbl.Location.X - this.pictureBox1.Location.X;
            int y = e.Y + this.markerLbl.Location.Y;

            if (this.mouseDown && MouseInBounds(x, y))
                MoveTelepointer(x, y);
        }

        private void markerLbl_MouseUp(object sender, MouseEventArgs e)
        {
            this.mouseDown = false;
        }

        private bool MouseInBounds(int x, int y)
        {
            // Bounds use the image size, not the control size, and are inclusive, so a point on
            // the right or bottom edge passes and sends 100.
            return (x >= 0 && y >= 0 && x <= this.pictureBox1.Image.Width && y <= this.pictureBox1.Image.Height); 
        }

        private void desktop_ImageChanged(object sender, EventArgs e)
        {
            SetImage();
        }

        private void sendBtn_Click(object sender, EventArgs e)
        {
            SendMessage();
        }

        private void entryBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Shift+Enter adds a line without sending. Trim in SendMessage drops the newline the
            // box inserts on key down.
            if (e.KeyCode == Keys.Enter && !e.Shift)
                SendMessage();
        }

        private void SendMessage()
        {
            // The text is trimmed before it is sent, then the entry box is cleared for the next
            // message.
            this.desktop.SendMessage(this.entryBox.Text.Trim());
            this.entryBox.Clear();
        }

        public void UpdateText(Map message)
        {
            // A newline separates messages, but there is none before the first.
            if ( this.chatBox.Text.Length > 0 )
                this.chatBox.AppendText("\n");
            // Selection color and indent set before AppendText apply to the appended text. The
            // sender name is dark gray and flush left; the body is black and indented 8 pixels.
            this.chatBox.SelectionColor = Color.DarkGray;
            this.chatBox.SelectionIndent = 0;
            this.chatBox.AppendText(message["sender"] + ":\n");
            this.chatBox.SelectionIndent = 8;
            this.chatBox.SelectionColor = Color.Black;
            this.chatBox.AppendText(message["message"] as string);
            this.chatBox.Focus();
            // Focus ends in the entry box, so the user can keep typing after a message arrives.
            this.entryBox.Focus();
        }

        public void MaxZoomChanged()
        {
            SetImage();
        }

        /// <summary>
        /// Only hides the marker; its last position stays and it reappears there on the next
        /// in-bounds press.
        /// </summary>
        public void RemoveMarker()
        {
            this.markerLbl.Visible = false;
        }

        public bool MarkerVisible
        {
            get 
            {
                return this.markerLbl.Visible; 
            }
        }
    }
}
