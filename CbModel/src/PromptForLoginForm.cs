/*
 * Shows a login dialog that collects an email address, display name, webcam flag, server host and
 * port. The constructor opens a per-user registry key and fills each control from a stored value
 * or a default. Clicking OK writes all five values back and sets the flag behind OK, while Cancel
 * only hides the form. The properties read the controls directly, so callers read them after the
 * dialog closes. The open key is held for the form's lifetime and closed in Dispose.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;


namespace CbModel
{

	/// <summary>
	/// Login dialog that loads saved settings from the current user's registry key and writes them
	/// back only when OK is clicked.
	/// </summary>
	public class PromptForLoginForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; both the constructor's reads and okBtn_Click's writes use
        /// the key at this path.
        /// </summary>
        const string registryRoot = "Software\\VB and VBA Program Settings\\PritavikCommunityBar\\UserProperties";

        private System.Windows.Forms.Label emailLbl;
        private System.Windows.Forms.TextBox emailText;
        private System.Windows.Forms.Label nameLbl;
        private System.Windows.Forms.GroupBox personalBox;
        private System.Windows.Forms.Label serverNameLbl;
        private System.Windows.Forms.Label machineLbl;
        private System.Windows.Forms.GroupBox serverBox;
        private System.Windows.Forms.TextBox nameText;
        private System.Windows.Forms.TextBox locationText;
        private System.Windows.Forms.TextBox serverNameText;
        private System.Windows.Forms.Button okBtn;
        private System.Windows.Forms.Button cancelBtn;
        /// <summary>
        /// Becomes true only in okBtn_Click and is never reset, so it stays true even if the form
        /// is later shown again.
        /// </summary>
        private bool ok;

        /// <summary>
        /// After the constructor this holds the opened subkey, not the root. okBtn_Click writes
        /// through it, so it must stay open until Dispose closes it.
        /// </summary>
        private RegistryKey rkey;
        private CheckBox cameraCheckBox;
        private Label videoLbl;
        private Container components = null;

		public PromptForLoginForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            ok = false;

            // set up registry information
            rkey = Registry.CurrentUser;
            // CreateSubKey opens the key or creates it on first run, so the reads below return
            // null rather than failing when nothing was saved.
            rkey = rkey.CreateSubKey(registryRoot);
            string storedValue;
            
            // Each missing value falls back to a default that replaces the designer text set in
            // InitializeComponent.
            storedValue = (string)rkey.GetValue("email");
            if (storedValue == null)
            {
                emailText.Text = "guest@anonymous.com";
            }
            else
            {
                emailText.Text = storedValue;
            }
  
            storedValue = (string)rkey.GetValue("displayName");
            if (storedValue == null)
            {
                nameText.Text = "anonymous";
            }
            else
            {
                nameText.Text = storedValue;
            }

            // The flag is stored as the string "true" or "false"; anything other than exactly
            // "true" unchecks the box, while a missing value checks it.
            storedValue = (string)rkey.GetValue("cameraAvailable");
            if (storedValue == null)
            {
                cameraCheckBox.Checked = true;
            }
            else
            {
                if (storedValue == "true")
                {
                    cameraCheckBox.Checked = true;
                }
                else
                {
                    cameraCheckBox.Checked = false;
                }
            }

            storedValue = (string)rkey.GetValue("serverLocation");
            if (storedValue == null)
            {
                locationText.Text = "presence.example";
            }
            else
            {
                locationText.Text = storedValue;
            }

            // Despite the name, this value is the port appended after the colon in ServerName.
            storedValue = (string)rkey.GetValue("serverName");
            if (storedValue == null)
            {
                serverNameText.Text = "23";
            }
            else
            {
                serverNameText.Text = storedValue;
            }

            // Set after InitializeComponent so it replaces the designer caption.
            Text = "Community Bar 3.2.0";

		}

		/// <summary>
		/// Closes the registry key along with the designer components. Any save after disposal
		/// would fail on a closed key.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                rkey.Close();
            }
			base.Dispose(disposing);
		}

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.emailLbl = new System.Windows.Forms.Label();
            this.emailText = new System.Windows.Forms.TextBox();
            this.nameLbl = new System.Windows.Forms.Label();
            this.serverNameLbl = new System.Windows.Forms.Label();
            this.personalBox = new System.Windows.Forms.GroupBox();
            this.videoLbl = new System.Windows.Forms.Label();
            this.cameraCheckBox = new System.Windows.Forms.CheckBox();
            this.nameText = new System.Windows.Forms.TextBox();
            this.machineLbl = new System.Windows.Forms.Label();
            this.serverBox = new System.Windows.Forms.GroupBox();
            this.serverNameText = new System.Windows.Forms.TextBox();
            this.locationText = new System.Windows.Forms.TextBox();
            this.okBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.personalBox.SuspendLayout();
            this.serverBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // emailLbl
            // 
            this.emailLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.emailLbl.Location = new System.Drawing.Point(8, 24);
            this.emailLbl.Name = "emailLbl";
            this.emailLbl.Size = new System.Drawing.Size(112, 24);
            this.emailLbl.TabIndex = 0;
            this.emailLbl.Text = "Email address";
            this.emailLbl.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // emailText
            // 
            this.emailText.Location = new System.Drawing.Point(120, 24);
            this.emailText.Name = "emailText";
            this.emailText.Size = new System.Drawing.Size(160, 20);
            this.emailText.TabIndex = 1;
            this.emailText.Text = "user@mail.example";
            // 
            // nameLbl
            // 
            this.nameLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.nameLbl.Location = new System.Drawing.Point(8, 64);
            this.nameLbl.Name = "nameLbl";
            this.nameLbl.Size = new System.Drawing.Size(104, 24);
            this.nameLbl.TabIndex = 2;
            this.nameLbl.Text = "Display Name";
            this.nameLbl.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // serverNameLbl
            // 
            this.serverNameLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.serverNameLbl.Location = new System.Drawing.Point(8, 64);
            this.serverNameLbl.Name = "serverNameLbl";
            this.serverNameLbl.Size = new System.Drawing.Size(104, 24);
            this.serverNameLbl.TabIndex = 3;
            this.serverNameLbl.Text = "Server Name";
            this.serverNameLbl.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // personalBox
            // 
            this.personalBox.Controls.Add(this.videoLbl);
            this.personalBox.Controls.Add(this.cameraCheckBox);
            this.personalBox.Controls.Add(this.nameText);
            this.personalBox.Controls.Add(this.emailLbl);
            this.personalBox.Controls.Add(this.emailText);
            this.personalBox.Controls.Add(this.nameLbl);
            this.personalBox.Location = new System.Drawing.Point(0, 8);
            this.personalBox.Name = "personalBox";
            this.personalBox.Size = new System.Drawing.Size(288, 168);
            this.personalBox.TabIndex = 4;
            this.personalBox.TabStop = false;
            this.personalBox.Text = "Personal Details";
            // 
            // videoLbl
            // 
            this.videoLbl.Location = new System.Drawing.Point(8, 104);
            this.videoLbl.Name = "videoLbl";
            this.videoLbl.Size = new System.Drawing.Size(216, 56);
            this.videoLbl.TabIndex = 5;
            this.videoLbl.Text = "Check if you have a webcam AND you want people to see your video. Unchecking will" +
                " mean that your video feed will not be available.";
            this.videoLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // cameraCheckBox
            // 
            this.cameraCheckBox.Checked = true;
            this.cameraCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cameraCheckBox.Location = new System.Drawing.Point(248, 120);
            this.cameraCheckBox.Name = "cameraCheckBox";
            this.cameraCheckBox.Size = new System.Drawing.Size(16, 24);
            this.cameraCheckBox.TabIndex = 4;
            // 
            // nameText
            // 
            this.nameText.Location = new System.Drawing.Point(120, 64);
            this.nameText.Name = "nameText";
            this.nameText.Size = new System.Drawing.Size(160, 20);
            this.nameText.TabIndex = 3;
            this.nameText.Text = "g";
            // 
            // machineLbl
            // 
            this.machineLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.machineLbl.Location = new System.Drawing.Point(8, 24);
            this.machineLbl.Name = "machineLbl";
            this.machineLbl.Size = new System.Drawing.Size(104, 24);
            this.machineLbl.TabIndex = 5;
            this.machineLbl.Text = "Server Location";
            this.machineLbl.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // serverBox
            // 
            this.serverBox.Controls.Add(this.serverNameText);
            this.serverBox.Controls.Add(this.locationText);
            this.serverBox.Controls.Add(this.serverNameLbl);
            this.serverBox.Controls.Add(this.machineLbl);
            this.serverBox.Location = new System.Drawing.Point(0, 184);
            this.serverBox.Name = "serverBox";
            this.serverBox.Size = new System.Drawing.Size(288, 104);
            this.serverBox.TabIndex = 6;
            this.serverBox.TabStop = false;
            this.serverBox.Text = "Server Details";
            // 
            // serverNameText
            // 
            this.serverNameText.Location = new System.Drawing.Point(120, 64);
            this.serverNameText.Name = "serverNameText";
            this.serverNameText.Size = new System.Drawing.Size(160, 20);
            this.serverNameText.TabIndex = 7;
            this.serverNameText.Text = "23";
            // 
            // locationText
            // 
            this.locationText.Location = new System.Drawing.Point(120, 24);
            this.locationText.Name = "locationText";
            this.locationText.Size = new System.Drawing.Size(160, 20);
            this.locationText.TabIndex = 6;
            this.locationText.Text = "localhost";
            // 
            // okBtn
            // 
            this.okBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okBtn.Location = new System.Drawing.Point(120, 296);
            this.okBtn.Name = "okBtn";
            this.okBtn.TabIndex = 7;
            this.okBtn.Text = "OK";
            this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelBtn.Location = new System.Drawing.Point(208, 296);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.TabIndex = 8;
            this.cancelBtn.Text = "Cancel";
            this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
            // 
            // PromptForLoginForm
            // 
            this.AcceptButton = this.okBtn;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelBtn;
            this.ClientSize = new System.Drawing.Size(292, 326);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.okBtn);
            this.Controls.Add(this.serverBox);
            this.Controls.Add(this.personalBox);
            this.Name = "PromptForLoginForm";
            this.Text = "IntroForm";
            this.personalBox.ResumeLayout(false);
            this.serverBox.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// The button's DialogResult is OK, so a modal ShowDialog closes by itself and this handler
        /// needs no close call.
        /// </summary>
        private void okBtn_Click(object sender, System.EventArgs e)
        {

            // Settings are saved only on this path; cancelling leaves the stored values as they
            // were.
            ok = true;

            // set registry strings
            rkey.SetValue("email", emailText.Text);

            rkey.SetValue("displayName", nameText.Text);

            rkey.SetValue("serverLocation", locationText.Text);

            rkey.SetValue("serverName", serverNameText.Text);

            // Written as text to match the string comparison used when loading.
            if (cameraCheckBox.Checked)
            {
                rkey.SetValue("cameraAvailable", "true");
            }
            else
            {
                rkey.SetValue("cameraAvailable", "false");
            }
       }

        /// <summary>
        /// Cancel leaves ok false, so OK reports whether the user confirmed.
        /// </summary>
        private void cancelBtn_Click(object sender, System.EventArgs e)
        {
            Visible = false;
        }

        // Public functions

        public bool OK
        {
            get
            {
                return ok;
            }
        }

        /// <summary>
        /// Returns the box's current text, including edits made before Cancel, so callers should
        /// check OK first.
        /// </summary>
        public string Email
        {
            get
            {
                return emailText.Text;
            }
        }

        public string ServerName
        {
            get
            {
                return "tcp://" + locationText.Text + ":" + serverNameText.Text;
            }
        }

        public string DisplayName
        {
            get
            {
                return nameText.Text;
            }
        }


    }
}
