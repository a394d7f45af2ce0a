/*
 * Checks how ImageButton paints: the part of a background image it shows, the plain colour it uses
 * without one, and where its text lands for each top alignment. Paint renders a button off screen
 * by calling its protected background and paint handlers in turn onto a bitmap of the button's
 * size, and the tests read pixels from that bitmap.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using EvlaZo;
using Xunit;

namespace OSUpdate.Tests
{
    public class ImageButtonTests
    {
        /// <summary>
        /// What the button paints on the screen: its background, then its text.
        /// </summary>
        private static Bitmap Paint(ImageButton button)
        {
            Bitmap screen = new Bitmap(button.Width, button.Height);
            using (Graphics graphics = Graphics.FromImage(screen))
            {
                PaintEventArgs e = new PaintEventArgs(graphics, button.ClientRectangle);
                foreach (string name in new string[] { "OnPaintBackground", "OnPaint" })
                {
                    // Reflection reaches the protected handlers; the background runs first so the
                    // text is drawn over it, both with the same Graphics.
                    typeof(ImageButton).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { e });
                }
            }
            return screen;
        }

        [Fact]
        public void Background_IsCutFromSetRectOrFromTheButtonsPlace()
        {
            Bitmap image = new Bitmap(300, 200);
            for (int x = 0; x < 300; x++)
            {
                for (int y = 0; y < 200; y++)
                {
                    // Each pixel encodes its own position, so a read-back colour shows which part
                    // of the image was painted: pixel (105, 47) is R 105, G 47, B 0.
                    image.SetPixel(x, y, Color.FromArgb(x % 256, y, x / 256 * 100));
                }
            }
            ImageButton button = new ImageButton();
            button.BackgroundImage = image;
            button.Location = new Point(100, 40);
            button.Size = new Size(60, 20);
            // With no SetRect the button shows the image under its own place: at Location (100,
            // 40), its pixel (5, 7) is image pixel (105, 47).
            Assert.Equal(image.GetPixel(105, 47), Paint(button).GetPixel(5, 7));

            button.SetRect = new Rectangle(10, 20, 60, 20);
            // A SetRect takes over: its origin (10, 20) makes pixel (5, 7) image pixel (15, 27).
            Assert.Equal(image.GetPixel(15, 27), Paint(button).GetPixel(5, 7));
        }

        [Fact]
        public void Background_IsTheColourWithoutAnImage()
        {
            ImageButton button = new ImageButton();
            button.BackgroundColor = Color.Red;
            button.Size = new Size(60, 20);
            Assert.Equal(Color.Red.ToArgb(), Paint(button).GetPixel(30, 10).ToArgb());
        }

        [Fact]
        public void Text_IsDrawnAtItsAlignment()
        {
            Bitmap white = new Bitmap(200, 20);
            using (Graphics graphics = Graphics.FromImage(white))
            {
                graphics.Clear(Color.White);
            }
            ImageButton button = new ImageButton();
            button.BackgroundImage = white;
            button.Size = new Size(200, 20);
            button.Text = "IIII";
            foreach (ContentAlignment align in new ContentAlignment[] { ContentAlignment.TopLeft, ContentAlignment.TopCenter, ContentAlignment.TopRight })
            {
                button.TextAlign = align;
                Bitmap screen = Paint(button);
                int left = 200;
                int right = -1;
                for (int x = 0; x < 200; x++)
                {
                    for (int y = 0; y < 20; y++)
                    {
                        // Dark pixels on the white background are text; left and right end as the
                        // outermost columns that hold any.
                        if (screen.GetPixel(x, y).R < 128)
                        {
                            left = System.Math.Min(left, x);
                            right = System.Math.Max(right, x);
                        }
                    }
                }
                Assert.True(right > left, align + ": no text");
                if (align == ContentAlignment.TopLeft)
                {
                    Assert.True(left < 10, "left edge " + left);
                }
                else if (align == ContentAlignment.TopCenter)
                {
                    // Centred text on a 200-pixel button must have its midpoint near 100.
                    Assert.InRange((left + right) / 2, 90, 110);
                }
                else
                {
                    Assert.True(right > 185, "right edge " + right);
                }
            }
        }
    }
}
