/*
 * Shows a remote screen and sends local mouse, wheel and key input back over the relay while the
 * controlled side allows it. OnFrame takes a frame payload, paints its JPEG tiles into the
 * ScreenView canvas under view.Gate, counts frames and bytes, acks the sequence number and asks
 * the UI thread to repaint. Mouse moves are only stored by the event handler, and a 33 ms timer
 * sends the newest one and refreshes the fps/bandwidth line about once a second. A low-level
 * keyboard hook installed in the constructor forwards keys and records which are held, so
 * ReleaseKeys can send key-ups when focus is lost, control is revoked or the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

// Viewer window for the controller: shows streamed frames, forwards mouse /
// keyboard to the remote side, reports fps/bandwidth, and ends the session.
namespace ScreenLinkDesk
{
    class ViewerForm : Form
    {
        /// <summary>
        /// Each message this form sends (input, refresh, ack) carries sid so the other end can
        /// match it to this session.
        /// </summary>
        readonly Relay relay;
        readonly string sid;
        readonly ScreenView view = new ScreenView();
        readonly Label status = new Label();
        readonly Button fsBtn;
        readonly Panel bar;
        /// <summary>
        /// Checked before each mouse send and in the keyboard hook, and changed only through
        /// SetControl.
        /// </summary>
        bool allow;                 // remote control allowed by the controlled side
        /// <summary>
        /// frames is bumped with Interlocked in OnFrame and read-and-zeroed in UpdateStatus, so
        /// each reading covers the interval since lastFpsTick.
        /// </summary>
        int frames, lastFpsTick = Environment.TickCount;    // fps counter
        long bytes;                 // bandwidth counter
        // Mouse move events arrive at hundreds of Hz and are aggregated to 30 Hz.
        PointF pendingMove = new PointF(-1, -1), sentMove = new PointF(-1, -1);
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so pendingMove and sentMove are only touched
        /// there; X = -1 in either means no valid position yet.
        /// </summary>
        readonly System.Windows.Forms.Timer moveTimer = new System.Windows.Forms.Timer { Interval = 33 };
        /// <summary>
        /// Filled by the hook on key down and emptied on key up, so ReleaseKeys knows which keys
        /// the remote side still holds.
        /// </summary>
        readonly HashSet<int> downKeys = new HashSet<int>();   // pressed keys (control granted)

        /// <summary>
        /// peerName may be empty but must not be null, since its Length is read for the title and
        /// the bar label.
        /// </summary>
        public ViewerForm(Relay r, string sessionId, string peerId, string peerName, bool allowControl)
        {
            relay = r; sid = sessionId; allow = allowControl;
            Text = "ScreenLink Desk - " + Ui.FormatId(peerId) + (peerName.Length > 0 ? " (" + peerName + ")" : "");
            Icon = Ui.AppIcon();
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.Black;
            StartPosition = FormStartPosition.CenterScreen;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Opens at 85% of the primary working area, e.g. 1920x1040 gives 1632x884.
            Size = new Size((int)(wa.Width * 0.85), (int)(wa.Height * 0.85));

            // Slim top bar.
            bar = new Panel { Dock = DockStyle.Top, Height = Ui.P(40), BackColor = Color.FromArgb(26, 34, 44) };
            Label lbl = new Label
            {
                Text = Ui.FormatId(peerId) + (peerName.Length > 0 ? "  " + peerName : ""),
                ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold),
                AutoSize = true, Location = new Point(Ui.P(10), Ui.P(11))
            };
            status.ForeColor = Color.FromArgb(160, 175, 190);
            status.AutoSize = true;
            // The status text holds a literal "&".
            status.UseMnemonic = false;
            status.Location = new Point(Ui.P(220), Ui.P(12));
            Button end = Ui.MakeButton("End session", true);
            end.BackColor = Color.FromArgb(192, 57, 43);
            end.Size = new Size(Ui.P(120), Ui.P(30));
            end.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            fsBtn = Ui.MakeButton("Full screen", false);
            fsBtn.Size = new Size(Ui.P(110), Ui.P(30));
            fsBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Button cad = Ui.MakeButton("Ctrl+Alt+Del", false);
            cad.Size = new Size(Ui.P(110), Ui.P(30));
            cad.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bar.Controls.AddRange(new Control[] { lbl, status, end, fsBtn, cad });
            // Buttons are placed by hand from the bar's right edge: End session first, then Full
            // screen and Ctrl+Alt+Del to its left, each separated by the same gap.
            bar.Resize += delegate
            {
                end.Location = new Point(bar.Width - end.Width - Ui.P(8), Ui.P(5));
                fsBtn.Location = new Point(end.Left - fsBtn.Width - Ui.P(8), Ui.P(5));
                cad.Location = new Point(fsBtn.Left - cad.Width - Ui.P(8), Ui.P(5));
            };
            // Closing runs the FormClosed handler at the end of the constructor, which stops the
            // timer, releases keys and removes the hook.
            end.Click += delegate { Close(); };
            fsBtn.Click += delegate { ToggleFullscreen(); };
            cad.Click += delegate
            {
                MessageBox.Show(this, "Windows does not allow programs to send Ctrl+Alt+Del. Use the Windows key or ask the other person to press it.", "ScreenLink Desk");
            };

            view.Dock = DockStyle.Fill;
            // view is added before bar so the Top-docked bar is laid out first and view fills the
            // remaining area below it.
            Controls.Add(view);
            Controls.Add(bar);
            // The first call sets the status text and restarts the fps interval.
            UpdateStatus();

            // --- input forwarding ---
            view.MouseMove += delegate(object s, MouseEventArgs e)
            {
                // Positions over a letter-box bar come back with X = -1 and are dropped, keeping
                // the last valid point pending.
                PointF p = Norm(e.Location);
                if (p.X >= 0) pendingMove = p;   // latest position only (drag events matter)
            };
            view.MouseDown += delegate(object s, MouseEventArgs e)
            {
                view.Focus();
                PointF p = Norm(e.Location);
                // The press carries its own coordinates, so it lands at the right spot even if the
                // pending move has not been sent yet.
                if (p.X >= 0 && allow) SendInput(J.M("k", "down", "x", p.X, "y", p.Y, "b", Btn(e.Button)));
            };
            view.MouseUp += delegate(object s, MouseEventArgs e)
            {
                PointF p = Norm(e.Location);
                // A release outside the remote screen, e.g. after dragging off an edge, falls back
                // to the last sent position so the remote button is not left pressed.
                if (p.X < 0) p = sentMove;
                if (p.X >= 0 && allow) SendInput(J.M("k", "up", "x", p.X, "y", p.Y, "b", Btn(e.Button)));
            };
            view.MouseWheel += delegate(object s, MouseEventArgs e)
            {
                // Delta is passed through unscaled, e.g. 120 per notch on a typical wheel.
                if (allow) SendInput(J.M("k", "wheel", "d", e.Delta));
            };
            moveTimer.Tick += delegate
            {
                // Sends only when the position changed since the last send, so a still mouse
                // produces no traffic and moves are capped near 30 per second.
                if (allow && pendingMove.X >= 0 && pendingMove != sentMove)
                {
                    sentMove = pendingMove;
                    SendInput(J.M("k", "move", "x", sentMove.X, "y", sentMove.Y));
                }
                // Refreshing from the tick keeps the status line updating about once a second even
                // when no frames arrive, which then shows 0 fps.
                if (Environment.TickCount - lastFpsTick > 1000) UpdateStatus();
            };
            moveTimer.Start();
            // Releasing keys when the window loses focus prevents stuck keys remotely.
            Deactivate += delegate { ReleaseKeys(); };

            // The delegate is kept in a field so the garbage collector cannot reclaim it while the
            // unmanaged hook still calls it.
            hookProc = HookCallback;
            // Thread id 0 makes the low-level hook global; its callback runs on this thread's
            // message loop, so HookCallback and ReleaseKeys share downKeys without locking.
            hook = SetWindowsHookEx(13 /* WH_KEYBOARD_LL */, hookProc, GetModuleHandle(null), 0);

            // Ask for a keyframe even if the REQ to the other side was lost.
            Shown += delegate { relay.Send(J.M("t", "refresh", "sid", sid)); view.Focus(); };
            // Undoes what the constructor started: the timer, remote keys still held and the
            // global hook.
            FormClosed += delegate { moveTimer.Stop(); ReleaseKeys(); if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook); hook = IntPtr.Zero; };
        }

        /// <summary>
        /// Anything that is not Middle or Right, including the extra side buttons, is reported as
        /// left.
        /// </summary>
        static string Btn(MouseButtons b)
        {
            if (b == MouseButtons.Middle) return "middle";
            return b == MouseButtons.Right ? "right" : "left";
        }

        // Window position -> normalised screen coordinate (0..1), or (-1,-1)
        // when the pointer is over a letter-box bar, i.e. outside the remote screen.
        PointF Norm(Point p)
        {
            // Dest() is treated as the on-screen image rectangle; a zero or negative width yields
            // the outside marker.
            Rectangle d = view.Dest();
            if (d.Width <= 0) return new PointF(-1, -1);
            // E.g. Dest (100,50,800,450) and pointer (500,275): nx = 400/800 = 0.5, ny = 225/450 =
            // 0.5; pointer (50,275) gives nx < 0 and returns (-1,-1).
            float nx = (float)(p.X - d.X) / d.Width;
            float ny = (float)(p.Y - d.Y) / d.Height;
            if (nx < 0 || ny < 0 || nx > 1 || ny > 1) return new PointF(-1, -1);
            // Five decimal places are finer than one pixel on any screen under 100000 pixels wide.
            return new PointF((float)Math.Round(nx, 5), (float)Math.Round(ny, 5));
        }

        void SendInput(Dictionary<string, object> ev)
        {
            relay.Send(J.M("t", "input", "sid", sid, "ev", ev));
        }

        /// <summary>
        /// allow turns false before ReleaseKeys, so the hook stops forwarding while the key-ups
        /// still go out, because SendInput does not check allow.
        /// </summary>
        public void SetControl(bool on)
        {
            allow = on;
            if (!on) ReleaseKeys();
            UpdateStatus();
        }

        void UpdateStatus()
        {
            int now = Environment.TickCount;
            // Math.Max avoids dividing by zero; e.g. 45 frames and 1,536,000 bytes over 1500 ms
            // show 30 fps and 1000 KB/s.
            double secs = Math.Max(0.001, (now - lastFpsTick) / 1000.0);
            // Interlocked.Exchange reads and zeroes in one step, so increments made by OnFrame on
            // another thread are not lost.
            string perf = string.Format("{0:0} fps · {1:0} KB/s", Interlocked.Exchange(ref frames, 0) / secs, Interlocked.Exchange(ref bytes, 0) / 1024.0 / secs);
            lastFpsTick = now;
            status.Text = (allow ? "Mouse & keyboard control: ON" : "View only (the other side has not allowed control)") + "     " + perf;
        }

        void ToggleFullscreen()
        {
            if (!fullscreen)
            {
                // State and border are saved only on entry, so leaving full screen restores the
                // window as it was before.
                prevState = WindowState; prevBorder = FormBorderStyle;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;        // kick re-layout
                WindowState = FormWindowState.Maximized;
                fsBtn.Text = "Exit full screen";
            }
            else
            {
                FormBorderStyle = prevBorder;
                WindowState = prevState;
                fsBtn.Text = "Full screen";
            }
            fullscreen = !fullscreen;
        }

        /// <summary>
        /// Flipped at the end of ToggleFullscreen, after the branch has used the old value.
        /// </summary>
        bool fullscreen;
        FormWindowState prevState; FormBorderStyle prevBorder;

        // While control is granted, capture local key presses and forward them so the
        // remote machine sees the real key (avoids local shortcuts hijacking input).
        delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
        [StructLayout(LayoutKind.Sequential)]
        struct KBDLLHOOKSTRUCT { public uint vkCode; public uint scanCode; public uint flags; public uint time; public IntPtr extra; }
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int idHook, HookProc fn, IntPtr hMod, uint threadId);
        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr h, int n, IntPtr w, IntPtr l);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandle(string name);
        IntPtr hook = IntPtr.Zero;
        HookProc hookProc;

        // Low-level keyboard hook: while this window is in the foreground and control
        // is allowed, non-injected key presses and releases are forwarded and kept
        // from the local system.
        IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // The foreground check lets keys typed into other windows pass untouched, and a
            // negative nCode must go straight to CallNextHookEx.
            if (nCode >= 0 && allow && GetForegroundWindow() == this.Handle)
            {
                KBDLLHOOKSTRUCT k = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));
                // Key events carrying the injected flag are left to the local system, so
                // synthesised keystrokes are not forwarded.
                bool injected = (k.flags & 0x10u) != 0;
                if (!injected)
                {
                    int msg = wParam.ToInt32();
                    // WM_KEYUP and WM_SYSKEYUP are releases; any other message, such as a key
                    // pressed with Alt held, counts as a press.
                    bool up = msg == 0x0101 || msg == 0x0105;
                    int vk = (int)k.vkCode;
                    // Auto-repeat produces repeated downs; the HashSet keeps a single entry per
                    // key.
                    if (up) downKeys.Remove(vk); else downKeys.Add(vk);
                    // ext is the extended-key bit, which tells e.g. right Ctrl or the arrow keys
                    // apart from their numpad twins.
                    SendInput(J.M("k", "key", "vk", vk, "sc", (int)k.scanCode, "up", up, "ext", (k.flags & 1u) != 0));
                    // Returning non-zero swallows the key locally, so shortcuts such as the
                    // Windows key reach only the remote machine.
                    return (IntPtr)1;
                }
            }
            return CallNextHookEx(hook, nCode, wParam, lParam);
        }

        void ReleaseKeys()
        {
            // Only the virtual key was recorded, so scan code 0 and ext false are sent with each
            // release.
            foreach (int vk in downKeys)
                SendInput(J.M("k", "key", "vk", vk, "sc", 0, "up", true, "ext", false));
            downKeys.Clear();
        }

        /// <summary>
        /// Built to run off the UI thread: drawing happens under view.Gate, counters use
        /// Interlocked and the repaint is posted with BeginInvoke.
        /// </summary>
        public void OnFrame(byte[] data)
        {
            // data = RMFR payload without the tag:
            // [byte type][u32 seq][u16 w][u16 h][i16 cx][i16 cy][u16 count]
            // items: [u16 x][u16 y][u16 w][u16 h][u32 len][data]
            if (data.Length < 15 || data[0] != 1) return;
            // The header is 15 bytes (1 type, 4 seq, 2+2 size, 2+2 cursor, 2 count), matching the
            // length check; BinaryReader reads little-endian.
            using (BinaryReader rd = new BinaryReader(new MemoryStream(data)))
            {
                rd.ReadByte();
                int seq = rd.ReadInt32();
                int W = rd.ReadUInt16(), H = rd.ReadUInt16();
                int cx = rd.ReadInt16(), cy = rd.ReadInt16();
                int count = rd.ReadUInt16();
                // A zero width or height ends processing without an ack.
                if (W <= 0 || H <= 0) return;
                lock (view.Gate)
                {
                    // The canvas is rebuilt only when the remote size changes, so an incremental
                    // frame after a resize draws onto a blank bitmap.
                    if (view.Canvas == null || view.Canvas.Width != W || view.Canvas.Height != H)
                    {
                        if (view.Canvas != null) view.Canvas.Dispose();
                        view.Canvas = null;
                        // If the Bitmap cannot be created, Canvas stays null and the frame is
                        // dropped without an ack.
                        try { view.Canvas = new Bitmap(W, H, PixelFormat.Format32bppRgb); }
                        catch (ArgumentException) { return; }
                    }
                    using (Graphics g = Graphics.FromImage(view.Canvas))
                    {
                        // SourceCopy overwrites tile pixels instead of blending them with what was
                        // there.
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        for (int i = 0; i < count; i++)
                        {
                            // Each tile header is 12 bytes; a truncated tile stops the loop but
                            // keeps the tiles already drawn.
                            if (data.Length - rd.BaseStream.Position < 12) break;
                            int rx = rd.ReadUInt16(), ry = rd.ReadUInt16();
                            int rw = rd.ReadUInt16(), rh = rd.ReadUInt16();
                            int len = rd.ReadInt32();
                            // A negative or oversized length also ends the loop, so ReadBytes
                            // never reads past the payload.
                            if (len < 0 || len > data.Length - rd.BaseStream.Position) break;
                            byte[] jpg = rd.ReadBytes(len);
                            // An image that fails to decode throws ArgumentException and only that
                            // tile is skipped.
                            try
                            {
                                // libgdiplus (Mono) would SourceCopy outside the tile too, clearing the others.
                                g.SetClip(new Rectangle(rx, ry, rw, rh));
                                using (MemoryStream bs = new MemoryStream(jpg))
                                using (Image img = Image.FromStream(bs))
                                    g.DrawImage(img, new Rectangle(rx, ry, rw, rh));
                            }
                            catch (ArgumentException) { }
                        }
                    }
                    // The cursor position from the header is stored even when no tile decoded.
                    view.RemoteCursor = new Point(cx, cy);
                }
                // Counted after drawing, including frames whose tiles all failed to decode.
                Interlocked.Increment(ref frames);
                Interlocked.Add(ref bytes, data.Length);
                // Ack every received sequence number (keyframes and incrementals alike)
                // so the other side's image-loss detection advances.
                relay.Send(J.M("t", "ack", "sid", sid, "seq", seq));
            }
            // Repaint on the UI thread.
            try { view.BeginInvoke((Action)(() => view.Invalidate())); } catch { }
        }
    }
}
