/*
 * A combo box that paints its own rows: each row shows the item's image from the assigned
 * ImageList at the row's left edge, then the item's text just right of it. Items must be
 * ComboBoxExItem objects, whose ToString gives the text the closed box shows.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OSUpdateTool
{
    /// <summary>
    /// ComboBox that draws each item's image from ImageList beside its text.
    /// </summary>
    public class ComboBoxEX : ComboBox
    {
        private ImageList imageList;

        public ComboBoxEX()
        {
            // OwnerDrawFixed sends every row through OnDrawItem below, with one height for all
            // rows.
            DrawMode = DrawMode.OwnerDrawFixed;
        }

        public ImageList ImageList
        {
            get
            {
                return imageList;
            }
            set
            {
                imageList = value;
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            // Index is -1 when no item is being drawn; only the background and focus are painted
            // then.
            if (e.Index >= 0)
            {
                // The cast throws if an item of another type was added to Items.
                ComboBoxExItem item = (ComboBoxExItem)Items[e.Index];
                int left = e.Bounds.Left;
                if (imageList != null)
                {
                    imageList.Draw(e.Graphics, left, e.Bounds.Top, item.ImageIndex);
                    // Text starts after the image, e.g. 16-pixel images put it at Left + 16; with
                    // no ImageList it starts at Left.
                    left += imageList.ImageSize.Width;
                }
                e.Graphics.DrawString(item.Text, e.Font, new SolidBrush(e.ForeColor), left, e.Bounds.Top);
            }
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }

    /// <summary>
    /// An item of ComboBoxEX: its text, which the combo's Text gives back, and its image.
    /// </summary>
    public class ComboBoxExItem
    {
        private string text;
        private int imageIndex;

        public ComboBoxExItem(string text, int imageIndex)
        {
            this.text = text;
            this.imageIndex = imageIndex;
        }

        public string Text
        {
            get
            {
                return text;
            }
        }

        public int ImageIndex
        {
            get
            {
                return imageIndex;
            }
        }

        public override string ToString()
        {
            return text;
        }
    }
}
