using System;
using System.Drawing;
using System.Windows.Forms;

// The partner's screen inside the viewer, scaled to fit with letter-box bars.
namespace ScreenLinkDesk
{
    class ScreenView : Control
    {
        // Held while OnFrame draws into the canvas and while painting.
        public readonly object Gate = new object();
        public Bitmap Canvas;           // null until the first frame
        public Point RemoteCursor;      // in remote pixels

        public ScreenView()
        {
            // Selectable, so it takes focus and the wheel.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = Color.Black;
        }

        // The largest rectangle of the canvas's aspect that fits the control, centred; empty while
        // there is no canvas.
        public Rectangle Dest()
        {
            lock (Gate)
            {
                if (Canvas == null) return Rectangle.Empty;
                Size c = ClientSize;
                double s = Math.Min((double)c.Width / Canvas.Width, (double)c.Height / Canvas.Height);
                int w = (int)(Canvas.Width * s), h = (int)(Canvas.Height * s);
                return new Rectangle((c.Width - w) / 2, (c.Height - h) / 2, w, h);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            lock (Gate)
            {
                if (Canvas == null) return;
                Rectangle d = Dest();
                e.Graphics.DrawImage(Canvas, d);
                // The remote cursor, seen on light and dark pictures.
                int x = d.X + RemoteCursor.X * d.Width / Canvas.Width, y = d.Y + RemoteCursor.Y * d.Height / Canvas.Height;
                e.Graphics.FillEllipse(Brushes.White, x - 4, y - 4, 8, 8);
                e.Graphics.DrawEllipse(Pens.Black, x - 4, y - 4, 8, 8);
            }
        }
    }
}
