/*
 * Lets the owner of a presence item choose how much of their presence others see, using a slider
 * over five preview tiles, and whether to offer large video. The constructor builds the tiles
 * inside the designer's black border panels and copies colour, big-video flag, title and nimbus
 * from the shared PresenceItem before hooking its events. The slider works 15 below the real
 * nimbus, so its 0–85 range maps to nimbus 15–100. Scrolling only redraws the tiles and may log;
 * the new nimbus is written to the presence when the mouse is released.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GroupLab.Networking;

namespace PresenceItem
{
	public partial class MasterPresenceFull : System.Windows.Forms.Form
	{
    /// <summary>
    /// Order matters: the designer panels must exist before SetupTiles adds tiles to them, presence
    /// must be set before the tiles are built from it, and RefreshView needs the tiles.
    /// </summary>
    public MasterPresenceFull(PresenceItem presence)
    {
      InitializeComponent();
      this.presence = presence;
      SetupTiles();
      
      this.sliding = false;
      this.BackColor = this.presence.Colour.BaseColour;
      // If the flag is true, this raises CheckedChanged, which writes the same value back to
      // presence before the AllowBigVideoChanged handler below is attached.
      this.bigVideoCheckBox.Checked = this.presence.AllowBigVideo;
      this.defaultColour = this.presence.Colour.BaseColour;
      this.Text = this.presence.OwnerName + " (" + this.presence.PlaceName + ")";

      // Need to offset presentation of the awareness so that it matches...
      this.nimbusSlider.Value = this.presence.Nimbus - 15;

      this.RefreshView();

      this.presence.BigImageChanged += new System.EventHandler(presence_BigImageChanged);
      this.presence.AllowBigVideoChanged += new System.EventHandler(presence_AllowBigVideoChanged);

      this.presence.RequestBigVideo();
    }

    /// <summary>
    /// For each tile, SizeChanged is hooked before Size is set so the handler runs at once and
    /// sizes the border panel. Location (1,1) and width panel minus 2 (72 − 2 = 70) leave a
    /// one-pixel black frame. The height of 100 is only a request; the handlers read whatever
    /// height the tile ends up with.
    /// </summary>
    private void SetupTiles()
    {
      this.SuspendLayout();

      this.statusTile = new PresenceTile(this.presence);
      this.statusTile.OnlineColour();
      this.statusTile.Location = new Point(1, 1);
      this.emptyBPanel.Controls.Add(this.statusTile);
      this.statusTile.SizeChanged += new EventHandler(statusTile_SizeChanged);
      this.statusTile.Size = new Size(this.emptyBPanel.Width - 2, 100);
      
      this.nameTile = new PresenceTile(this.presence);
      this.nameTile.OnlineColour();
      this.nameTile.Location = new Point(1, 1);
      this.nameBPanel.Controls.Add(this.nameTile);
      this.nameTile.SizeChanged += new EventHandler(nameTile_SizeChanged);
      this.nameTile.Size = new Size(this.nameBPanel.Width - 2, 100);

      this.messageTile = new PresenceTile(this.presence);
      this.messageTile.OnlineColour();
      this.messageTile.Location = new Point(1, 1);
      this.messageBPanel.Controls.Add(this.messageTile);
      this.messageTile.SizeChanged += new EventHandler(messageTile_SizeChanged);
      this.messageTile.Size = new Size(this.messageBPanel.Width - 2, 100);

      this.pictureTile = new PresenceTile(this.presence);
      // Always show a picture (vs. the webcam window) in the masterview...
      this.pictureTile.AlwaysPicture = true;
      this.pictureTile.OnlineColour();
      this.pictureTile.Location = new Point(1, 1);
      this.pictureBPanel.Controls.Add(this.pictureTile);
      this.pictureTile.SizeChanged += new EventHandler(pictureTile_SizeChanged);
      this.pictureTile.Size = new Size(this.pictureBPanel.Width - 2, 100);

      this.videoTile = new PresenceTile(this.presence);
      this.videoTile.OnlineColour();
      this.videoTile.Location = new Point(1, 1);
      this.videoBPanel.Controls.Add(this.videoTile);
      this.videoTile.SizeChanged += new EventHandler(videoTile_SizeChanged);
      this.videoTile.Size = new Size(this.videoBPanel.Width - 2, 100);

      this.ResumeLayout(true);
    }

    /// <summary>
    /// Picks the highest level reached by comparing the shifted slider value against the presence's
    /// thresholds, which are expected to rise from name to video. Only the top visible tile gets
    /// the live value. Each tile below it is pinned one under the next threshold, so it keeps
    /// showing its own level, and hidden tiles are preset to their own threshold. Example: with
    /// NameAwareness 20 and MessageAwareness 40, slider 10 gives 25; the status tile gets 19, the
    /// name tile 25, and the others are hidden.
    /// </summary>
    private void RefreshView()
    {
      int shiftedAwareness = this.nimbusSlider.Value + 15;
      if (shiftedAwareness < this.presence.NameAwareness)
      {
        // Below the name level only the status tile shows, at the live value.
        this.statusTile.Visible = true;
        this.statusTile.Nimbus = shiftedAwareness;
        this.nameTile.Visible = false;
        this.messageTile.Visible = false;
        this.pictureTile.Visible = false;
        this.videoTile.Visible = false;
      }
      else if (shiftedAwareness < this.presence.MessageAwareness)
      {
        this.statusTile.Visible = true;
        this.statusTile.Nimbus = this.presence.NameAwareness - 1;
        
        this.nameTile.Visible = true;
        this.nameTile.Nimbus = shiftedAwareness;
        
        this.messageTile.Nimbus = this.presence.MessageAwareness;
        this.messageTile.Visible = false;

        this.pictureTile.Nimbus = this.presence.PictureAwareness;
        this.pictureTile.Visible = false;

        this.videoTile.Nimbus = this.presence.VideoAwareness;
        this.videoTile.Visible = false;
      }
      else if (shiftedAwareness < this.presence.PictureAwareness)
      {
        this.statusTile.Visible = true;
        this.statusTile.Nimbus = this.presence.NameAwareness - 1;

        this.nameTile.Visible = true;
        this.nameTile.Nimbus = this.presence.MessageAwareness - 1;
        
        this.messageTile.Visible = true;
        this.messageTile.Nimbus = shiftedAwareness;

        this.pictureTile.Nimbus = this.presence.PictureAwareness;
        this.pictureTile.Visible = false;

        this.videoTile.Nimbus = this.presence.VideoAwareness;
        this.videoTile.Visible = false;
      }
      else if (shiftedAwareness < this.presence.VideoAwareness)
      {
        this.statusTile.Visible = true;
        this.statusTile.Nimbus = this.presence.NameAwareness - 1;

        this.nameTile.Visible = true;
        this.nameTile.Nimbus = this.presence.MessageAwareness - 1;
        
        this.messageTile.Visible = true;
        this.messageTile.Nimbus = this.presence.PictureAwareness - 1;

        this.pictureTile.Nimbus = shiftedAwareness;
        this.pictureTile.Visible = true;

        this.videoTile.Nimbus = this.presence.VideoAwareness;
        this.videoTile.Visible = false;
      }
      else
      {
        this.statusTile.Visible = true;
        this.statusTile.Nimbus = this.presence.NameAwareness - 1;

        this.nameTile.Visible = true;
        this.nameTile.Nimbus = this.presence.MessageAwareness - 1;

        this.messageTile.Visible = true;
        this.messageTile.Nimbus = this.presence.PictureAwareness - 1;

        this.pictureTile.Visible = true;
        this.pictureTile.Nimbus = this.presence.VideoAwareness - 1;

        this.videoTile.Nimbus = shiftedAwareness;
        this.videoTile.Visible = true;
      }
    }
    
    
    /// <summary>
    /// Marks a drag in progress so the release handler knows to commit; presence.Nimbus is not
    /// changed here.
    /// </summary>
    private void nimbusSlider_Scroll(object sender, System.EventArgs e)
    {
      this.sliding = true;

      // Log the tile change...
      if ((this.presence.isEventQuestions) || (this.presence.isLogSD))
      {
        // Logs the real nimbus, not the slider position, so a slider value of 60 is logged as 75.
        this.presence.logNimbusChange(this.nimbusSlider.Value + 15);
      }      
      
      this.RefreshView();
    }

    private void videoPictureBox_Click(object sender, System.EventArgs e)
    {
      if (this.presence.Master)
      {
        if (this.presence.Awareness >= 90)
        {
          this.presence.UpdateCamera();
        }
      }
    }
       
    /// <summary>
    /// While large video is off, incoming frames are ignored and the box keeps whatever
    /// SetLargeVideo left in it. Each frame is requested at the box size of 208 by 192.
    /// </summary>
    private void presence_BigImageChanged(object sender, System.EventArgs e)
    {
      if (this.presence.AllowBigVideo)
      {
        // As in SetLargeVideo, the frame shown before is disposed once the box holds the new one.
        Image oldImage = this.bigVideoPictureBox.Image;
        this.bigVideoPictureBox.Image = this.presence.GetBigImage(this.bigVideoPictureBox.Size);
        if (oldImage != null)
          oldImage.Dispose();
      }
    }

    /// <summary>
    /// Only updates presence; the picture box and the label change in SetLargeVideo, which runs
    /// from the presence's AllowBigVideoChanged event.
    /// </summary>
    private void bigVideoCheckBox_CheckedChanged(object sender, System.EventArgs e)
    {
      this.presence.AllowBigVideo = this.bigVideoCheckBox.Checked;
    }

    /// <summary>
    /// Swaps in a fresh frame or clears the box. In both cases the image that was shown before is
    /// disposed after it has been replaced.
    /// </summary>
    private void SetLargeVideo()
    {
      if (this.presence.AllowBigVideo)
      {
        Image oldImage = this.bigVideoPictureBox.Image;
        this.bigVideoPictureBox.Image = this.presence.GetBigImage(this.bigVideoPictureBox.Size);
        if (oldImage != null)
          oldImage.Dispose();
        this.noVideoLbl.Visible = false;
      }
      else
      {
        Image oldImage = this.bigVideoPictureBox.Image;
        this.bigVideoPictureBox.Image = null;
        if (oldImage != null)
          oldImage.Dispose();
        this.noVideoLbl.Visible = true;
        // The label overlaps the area of the top-docked picture box, so it is raised above it to
        // stay visible.
        this.noVideoLbl.BringToFront();
      }
    }

    private void presence_AllowBigVideoChanged(object sender, System.EventArgs e)
    {
      this.SetLargeVideo();
    }

    /// <summary>
    /// Commits only after a scroll since the last release, so clicking the slider without moving it
    /// leaves the nimbus alone. Changes made without the mouse stay uncommitted until the next
    /// mouse release on the slider.
    /// </summary>
    private void nimbusSlider_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      if (this.sliding)
      {
        this.sliding = false;
        // Need to set the nimbus for the actual presence (including the global presence stuff)
        // Need to add on the shift since lower values make no sense.
        this.presence.Nimbus = this.nimbusSlider.Value + 15;
      }
    }

    /// <summary>
    /// Adds 2 so the border panel keeps one pixel above and one below the tile, which sits at y =
    /// 1.
    /// </summary>
    private void statusTile_SizeChanged(object sender, System.EventArgs e)
    {
      this.emptyBPanel.Height = this.statusTile.Height + 2;
    }

    /// <summary>
    /// Same one-pixel frame rule as for the status tile.
    /// </summary>
    private void nameTile_SizeChanged(object sender, System.EventArgs e)
    {
      this.nameBPanel.Height = this.nameTile.Height + 2;
    }

    /// <summary>
    /// Same one-pixel frame rule, for the message tile.
    /// </summary>
    private void messageTile_SizeChanged(object sender, System.EventArgs e)
    {
      this.messageBPanel.Height = this.messageTile.Height + 2;
    }

    /// <summary>
    /// Same one-pixel frame rule, for the picture tile.
    /// </summary>
    private void pictureTile_SizeChanged(object sender, System.EventArgs e)
    {
      this.pictureBPanel.Height = this.pictureTile.Height + 2;
    }

    /// <summary>
    /// Same one-pixel frame rule, for the video tile.
    /// </summary>
    private void videoTile_SizeChanged(object sender, System.EventArgs e)
    {
      this.videoBPanel.Height = this.videoTile.Height + 2;
    }
	}
}
