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
        private RichTextBox richTextBox1;
        private RichTextBox richTextBox2;
        private Button button1;
        private Label label1;
        private Desktop desktop;
        private Label label2;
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
            button1.ForeColor = this.desktop.Colour.BaseColour;
            button1.BackColor = this.desktop.Colour.DarkColour;
            richTextBox1.BackColor = this.desktop.Colour.BaseColour;

            // The big image is requested before the first SetImage. The handler is attached only
            // afterwards, so later updates refresh it.
            this.desktop.RequestBigImage();
            SetImage();

            this.desktop.ImageChanged += new EventHandler(desktop_ImageChanged);

            this.pictureBox1.MouseDown += new MouseEventHandler(pictureBox1_MouseDown);
            this.pictureBox1.MouseMove += new MouseEventHandler(pictureBox1_MouseMove);
            this.pictureBox1.MouseUp += new MouseEventHandler(pictureBox1_MouseUp);

            this.label2.MouseDown += new MouseEventHandler(label2_MouseDown);
            this.label2.MouseMove += new MouseEventHandler(label2_MouseMove);
            this.label2.MouseUp += new MouseEventHandler(label2_MouseUp);

            this.desktop.CreateChatItem();
            this.richTextBox2.KeyUp += new KeyEventHandler(richTextBox2_KeyUp);

            // Chat messages sent before this window opened are replayed into the log.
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
            this.richTextBox1 = new RichTextBox();
            this.richTextBox2 = new RichTextBox();
            this.button1 = new Button();
            this.label1 = new Label();
            this.label2 = new Label();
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
            // richTextBox1
            // 
            this.richTextBox1.Location = new Point(0, 0);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(200, 456);
            this.richTextBox1.TabIndex = 1;
            this.richTextBox1.Text = "";
            // 
            // richTextBox2
            // 
            this.richTextBox2.Location = new Point(0, 456);
            this.richTextBox2.Name = "richTextBox2";
            this.richTextBox2.Size = new System.Drawing.Size(200, 104);
            this.richTextBox2.TabIndex = 2;
            this.richTextBox2.Text = "";
            // 
            // button1
            // 
            this.button1.Location = new Point(112, 568);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(88, 56);
            this.button1.TabIndex = 3;
            this.button1.Text = "Send";
            this.button1.Click += new EventHandler(button1_Click);
            // 
            // label1
            // 
            this.label1.Location = new Point(208, 608);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(296, 16);
            this.label1.TabIndex = 4;
            this.label1.Text = "Last Updated:";
            // 
            // label2
            // 
            this.label2.BackColor = Color.Red;
            this.label2.Location = new Point(816, 600);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(8, 8);
            this.label2.TabIndex = 5;
            this.label2.Visible = false;
            // 
            // RemotePointing
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(1008, 630);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.richTextBox2);
            this.Controls.Add(this.richTextBox1);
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
            // Each zoom level adds a tenth of the gap between fit-to-canvas scale and full size,
            // so level 0 fits the canvas and level 10 is 1:1. With a canvas 800 wide and a
            // 1600-wide image, rscale is 0.5, dmscale is 0.05, and level 4 gives 0.7, so w is
            // 1120.
            float rscale = (float)Desktop.SEPARATE_CANVAS_SIZE.Width / (float)bigImageSize.Width;
            float mscale = 1f - rscale;
            float dmscale = mscale / 10f;

            int w = (int)((float)bigImageSize.Width * (rscale + maxZoomLevel * dmscale));
            int h = (int)((float)bigImageSize.Height * (rscale + maxZoomLevel * dmscale));

            // The window grows or shrinks by the same amount as the picture, so the chat panel and
            // the label keep their places relative to it.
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
                // label1 sits just under the picture, so it follows the picture's bottom edge.
                label1.Location = new Point(label1.Location.X, label1.Location.Y + (h - pictureBox1.Height));
                pictureBox1.Height = h;
            }
            else if (h < pictureBox1.Height)
            {
                Height -= (pictureBox1.Height - h);
                label1.Location = new Point(label1.Location.X, label1.Location.Y - (pictureBox1.Height - h));
                pictureBox1.Height = h;
            }

            // The old image is disposed only after the new one is assigned, so the box never holds
            // a disposed image.
            System.Drawing.Image oldImage = this.pictureBox1.Image;
            this.pictureBox1.Image = this.desktop.GetBigImage(new System.Drawing.Size(w, h));
            if (oldImage != null)
                oldImage.Dispose();

            System.DateTime updated = this.desktop.GetLastUpdated();
            label1.Text = "Last Updated: " + updated;
        }

        /// <summary>
        /// Sends the position as whole percentages of the shown image, truncated into 0..100. For
        /// example, x 560 on a 1120-wide image sends 50.
        /// </summary>
        private void MoveTelepointer(int eX, int eY)
        {
            float percentX = (float)eX / (float)this.pictureBox1.Image.Width;
            float percentY = (float)eY / (float)this.pictureBox1.Image.Height;
            int scaledX = (int)(percentX * 100);
            int scaledY = (int)(percentY * 100);

            // The marker is a child of the form, not the picture, so it is shifted by the
            // picture's left offset. No vertical shift is applied because the picture sits at the
            // top of the form.
            label2.Location = new Point(eX + pictureBox1.Location.X, eY);
            this.desktop.SendMouseMove(scaledX, scaledY);
        }

        private void pictureBox1_MouseDown(object sender, MouseEventArgs e)
        {
            this.mouseDown = true;
            if (this.mouseDown && MouseInBounds(e.X, e.Y))
            {
                MoveTelepointer(e.X, e.Y);
                this.label2.Visible = true;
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

        private void label2_MouseDown(object sender, MouseEventArgs e)
        {
            this.mouseDown = true;

            // Once the marker is under the cursor it receives the mouse events. Converting label
            // coordinates back to picture coordinates lets a drag continue over it.
            int w = e.X + this.label2.Location.X - this.pictureBox1.Location.X;
            int h = e.Y + this.label2.Location.Y;

            if (this.mouseDown && MouseInBounds(w, h))
            {
                MoveTelepointer(w, h);
                this.label2.Visible = true;
            }
        }

        private void label2_MouseMove(object sender, MouseEventArgs e)
        {
            int w = e.X + this.label2.Location.X - this.pictureBox1.Location.X;
            int h = e.Y + this.label2.Location.Y;

            if (this.mouseDown && MouseInBounds(w, h))
                MoveTelepointer(w, h);
        }

        private void label2_MouseUp(object sender, MouseEventArgs e)
        {
            this.mouseDown = false;
        }

        private bool MouseInBounds(int x, int y)
        {
            return (x >= 0 && y >= 0 && x <= this.pictureBox1.Image.Width && y <= this.pictureBox1.Image.Height); 
        }

        private void desktop_ImageChanged(object sender, EventArgs e)
        {
            SetImage();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            SendMessage();
        }

        private void richTextBox2_KeyUp(object sender, KeyEventArgs e)
        {
            // On KeyUp the Enter newline is already in the box, and Trim in SendMessage removes
            // it. Shift+Enter keeps a line break in the draft.
            if (e.KeyCode == Keys.Enter && !e.Shift)
                SendMessage();
        }

        private void SendMessage()
        {
            this.desktop.SendMessage(this.richTextBox2.Text.Trim());
            this.richTextBox2.Clear();
        }

        public void UpdateText(Map message)
        {
            // A newline is added only between messages, so the log never starts with a blank line.
            if ( this.richTextBox1.Text.Length > 0 )
                this.richTextBox1.AppendText("\n");
            // The selection colour and indent set before AppendText apply to the text it appends:
            // a grey sender line, then the indented black body.
            this.richTextBox1.SelectionColor = Color.DarkGray;
            this.richTextBox1.SelectionIndent = 0;
            this.richTextBox1.AppendText(message["sender"] + ":\n");
            this.richTextBox1.SelectionIndent = 8;
            this.richTextBox1.SelectionColor = Color.Black;
            this.richTextBox1.AppendText(message["message"] as string);
            // Focus ends on the entry box so typing can go on.
            this.richTextBox1.Focus();
            this.richTextBox2.Focus();
        }

        public void MaxZoomChanged()
        {
            SetImage();
        }

        public void RemoveMarker()
        {
            this.label2.Visible = false;
        }

        public bool MarkerVisible
        {
            get 
            {
                return this.label2.Visible; 
            }
        }
    }
}
