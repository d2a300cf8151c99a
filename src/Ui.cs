using System;
using System.Drawing;
using System.Windows.Forms;

// The look shared by the windows.
namespace ScreenLinkDesk
{
    static class Ui
    {
        static float dpi;

        // "123456789" -> "123 456 789"; groups are counted from the right, as in numbers.
        public static string FormatId(string id)
        {
            string s = id.Replace(" ", "");
            for (int i = s.Length - 3; i > 0; i -= 3) s = s.Insert(i, " ");
            return s;
        }

        // The exe's own icon, so there is no art file to ship.
        public static Icon AppIcon()
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }

        // A size given at 96 DPI, scaled to the screen's DPI.
        public static int P(int v)
        {
            if (dpi == 0)
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX;
            return (int)Math.Round(v * dpi / 96f);
        }

        // Flat; the primary one in the accent colour, the others grey on the dark top bar.
        public static Button MakeButton(string text, bool primary)
        {
            Button b = new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, ForeColor = Color.White,
                BackColor = primary ? Color.FromArgb(0, 120, 215) : Color.FromArgb(58, 70, 84)
            };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }
    }
}
