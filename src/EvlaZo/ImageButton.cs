using System.Drawing;
using System.Windows.Forms;

namespace EvlaZo
{
    public class ImageButton : Control
    {
        Brush backBrush = new SolidBrush(Color.White); // background brush default to white        
        private Image backgroundImage;   
        Bitmap imageBuffer;         //  Image buffer used for double buffering
        Color backgroundColor;      // background color
        Color textColor =  Color.Black;
        Rectangle imageRect;
        bool bSetRect;
        ContentAlignment textAlign = ContentAlignment.TopLeft;
        System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        public ImageButton()
        {
            Font = new Font("Tahoma", 9.0F, FontStyle.Regular );
        }
        /// <summary>
        /// Setting this switches background drawing to the given source rectangle.
        /// </summary>
        public Rectangle SetRect
        {
            get
            {
                return imageRect;
            }
            set
            {
                bSetRect = true;
                imageRect = value;
            }
        }
        public Image BackgroundImage
        {
            get
            {
                return backgroundImage;
            }
            set
            {
                backgroundImage = value;
                // The buffer is first made at the image's size; OnPaintBackground makes it again
                // at the control's size, image or not, before OnPaint draws into it.
                if (imageBuffer == null)
                    imageBuffer = new Bitmap(backgroundImage.Width, backgroundImage.Height);
            }
        }
        public Color BackgroundColor
        {
            get
            {
                return backgroundColor;
            }
            set
            {
                backgroundColor = value;
                // A new brush is made on every set, and the old one is disposed.
                backBrush.Dispose();
                backBrush = new SolidBrush(backgroundColor);
            }
        }
        public Color FontColor
        {
            get
            {
                return textColor;
            }
            set
            {
                textColor = value;
            }
        }
        public ContentAlignment TextAlign
        {
            get
            {
                return textAlign;
            }
            set
            {
                textAlign = value;
            }
        }
        // Raise the mouse down event and call invalidate to update control
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Repaints before raising the event so handlers see the updated control.
            Invalidate();     // forces onPaint and onPaintBackground to be called
            base.OnMouseDown(e);
        }
        // Raise the mouse up event 
        protected override void OnMouseUp(MouseEventArgs e)
        {
            Invalidate();     // forces onPaint and onPaintBackground to be called
            base.OnMouseUp(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Text is drawn over the background already in the buffer, and the whole buffer is
            // then copied to the screen in one step.
            Graphics g = Graphics.FromImage(imageBuffer);   // get image buffer
            Brush textBrush = new SolidBrush(textColor);

            // With empty text, only the buffered background is copied to the screen.
            if (this.Text != "")
            {
                if (TextAlign == ContentAlignment.TopLeft)
                {
                    // all painting to image buffer
                    g.DrawString(Text, Font, textBrush, ClientRectangle);
                }
                else
                {
                    if (TextAlign == ContentAlignment.TopCenter)
                    {
                        // draw text centered
                        SizeF strSize = g.MeasureString(Text, Font);
                        // Centres by control width, e.g. width 100 and text 40 wide gives left 30.
                        // Text wider than the control gives a negative left.
                        int left = Width / 2 - (int)strSize.Width / 2;  // find centered position
                        Rectangle rectangle = new Rectangle(this.ClientRectangle.Left + left, this.ClientRectangle.Top, (int)strSize.Width, this.ClientRectangle.Height);
                        g.DrawString(Text, Font, textBrush, rectangle);
                    }
                    else
                    if (TextAlign == ContentAlignment.TopRight)
                    {
                        SizeF strSize = g.MeasureString(Text, Font);
                        // Right-aligns the text flush against the right edge, e.g. width 100 and
                        // text 40 wide gives left 60.
                        int left =(Width - (int)strSize.Width);
                        Rectangle rectangle = new Rectangle(this.ClientRectangle.Left + left, this.ClientRectangle.Top, (int)strSize.Width, this.ClientRectangle.Height);
                        g.DrawString(Text, Font, textBrush, rectangle);
                    }
                }
            }
            e.Graphics.DrawImage(imageBuffer, 0, 0);             // draw image to display
            textBrush.Dispose();
            g.Dispose();
        }
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            if (imageBuffer == null || imageBuffer.Size != this.Size)
                imageBuffer = new Bitmap(Width, Height);
            Graphics g = Graphics.FromImage(imageBuffer);   // get image buffer

            // Clears the previous frame so an earlier caption or pressed look does not remain.
            g.Clear(this.BackColor);

            if (backgroundImage != null)
            {
                if (bSetRect)
                    g.DrawImage(backgroundImage, new Rectangle(0, 0, Width, Height), imageRect, GraphicsUnit.Pixel); // draw background image
                else
                {
                    // Without SetRect, the source rectangle is the control's own
                    // Left/Top/Width/Height in its parent, so the image is cropped at the
                    // control's position; e.g. a 60x20 button at (100,40) shows pixels 100..159,
                    // 40..59 of the image.
                    Rectangle rectangle = new Rectangle(this.Left, this.Top, this.Width, this.Height);
                    g.DrawImage(backgroundImage, new Rectangle(0, 0, Width, Height), rectangle, GraphicsUnit.Pixel); // draw background image
                }
            }
            else
                g.FillRectangle(backBrush, this.ClientRectangle); // fill background with color            
            g.Dispose();
        }
        // returns the top left pixel as the background color of the image to draw
        Color ImageBackColor(Image image)
        {
            Bitmap bm = new Bitmap(image);
            return bm.GetPixel(0, 0);
        }
    }
}
