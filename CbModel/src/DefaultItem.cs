/*
 * Provides the item that ItemFactory.MakeItem returns when a type is neither built in nor found
 * among loaded plug-ins: a fixed tile, plus a text panel naming the missing type and who posted
 * it. StartItem only stores the dictionary, key and master flag. It must run before
 * GetTransientFocus, which reads the item's entry through that key.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GroupLab.Networking;
using SideItem;

namespace CbModel
{
    public class DefaultItem : IItem
    {
        SharedDictionary sd;
        string key;
        bool master;

        public DefaultItem()
        {
        }

        public void StartItem(SharedDictionary sd, string path, bool master,
                              string currentUserKey)
        {
			this.sd = sd;
            key = path;
            this.master = master;
		}

        public void StopItem()
        {
        }

        public Control GetTile(int focus)
        {
            Label label = new Label();
            label.Text = "Unknown Item Type";
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.BackColor = Color.Blue;
            label.ForeColor = Color.Yellow;
            // The focus value is used directly as the tile's height in pixels.
            label.Height = focus;
            return label;
        }

        public Control GetTransientFocus(Size size)
        {
            Label label = new Label();
            string ownerKey = ((Map)sd[key])["owner"] as string;
            // The owner's entry must hold the name as a plain string; any other value makes this
            // cast throw.
            string ownerName = (string)sd[ownerKey];

            string type = ((Map)sd[key])["type"] as string;
            label.Text = "Item type not installed.\n Type: " + type +
                "\nPosted by: " + ownerName;
            label.TextAlign = ContentAlignment.TopLeft;
            label.Size = size;
            return label;
        }

        public void SeparateItem()
        {
        }

        public int MaxHeight()
        {
            return 100;
        }

        public int MinHeight()
        {
            return 10;
        }

        public void SetWidth(int width)
        {
        }

        public event ChangeEventHandler ItemChanged;

        private void OnDefaultChanged(ChangeEventArgs e)
        {
            if ( ItemChanged != null )
                ItemChanged(this, e);
        }
    }
}
