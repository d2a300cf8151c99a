/*
 * Runs a real ViewerForm against an in-memory FakeSocket: every JSON message the viewer sends is
 * parsed and kept, and the tests filter those messages by their "t" field. Reflection helpers
 * reach the form's private fields and the controls' protected handlers. Pump spins the WinForms
 * message loop until a condition holds. Frames are built by hand in the byte layout the viewer
 * reads. The last test wires the form through Program.Open and Relay.Start, so queued socket
 * messages reach it via the relay's reader thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The viewer's jobs through ViewerForm, Relay and ScreenView as the start joins them; run inside Xvfb
// with a window manager and stubs/libuser32.so preloaded (README).
namespace ScreenLinkDesk.Tests
{
    public class ViewerTests : IDisposable
    {
        /// <summary>
        /// Static is included so the same flags also find the private static Program.Open.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        readonly FakeSocket socket = new FakeSocket();
        ViewerForm viewer;

        /// <summary>
        /// xUnit disposes the class after each test, so every viewer a test opened is closed.
        /// </summary>
        public void Dispose() => viewer?.Close();

        void Open(bool allow)
        {
            viewer = new ViewerForm(new Relay(socket), "s1", "123456789", "Reception PC", allow);
            viewer.Show();
            // Later assertions on Sent start only once the shown viewer has asked for a refresh.
            Pump(() => Sent("refresh").Any());
        }

        static void Pump(Func<bool> until)
        {
            // At most 300 rounds of 10 ms, about 3 s; on timeout Pump returns quietly and the next
            // assertion reports the failure.
            for (int i = 0; i < 300 && !until(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a misspelt field fails here with a
        /// NullReferenceException.
        /// </summary>
        T Field<T>(string name) => (T)typeof(ViewerForm).GetField(name, Private).GetValue(viewer);

        /// <summary>
        /// Invokes handlers such as OnMouseDown or Timer.OnTick directly, without any real input or
        /// timer.
        /// </summary>
        static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Private).Invoke(o, args);

        List<Dictionary<string, object>> Sent(string t)
        {
            // Relay.Send can run on other threads, so reads take the same lock; ToList returns a
            // snapshot.
            lock (socket.Sent) return socket.Sent.Where(m => (string)m["t"] == t).ToList();
        }

        /// <summary>
        /// Each "input" message carries its event under "ev".
        /// </summary>
        List<Dictionary<string, object>> Inputs() => Sent("input").Select(m => (Dictionary<string, object>)m["ev"]).ToList();

        // A 32x32 JPEG tile, whose length may claim more bytes than follow.
        static byte[] Tile(int x, int y, Color c, int lengthPastEnd = 0)
        {
            MemoryStream jpg = new MemoryStream(), ms = new MemoryStream();
            using (Bitmap b = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(c);
                b.Save(jpg, ImageFormat.Jpeg);
            }
            BinaryWriter w = new BinaryWriter(ms);
            foreach (int v in new[] { x, y, 32, 32 }) w.Write((ushort)v);
            // A header of four ushorts (x, y, 32, 32), then an int JPEG length; a positive
            // lengthPastEnd makes the tile claim bytes the frame lacks.
            w.Write((int)jpg.Length + lengthPastEnd);
            w.Write(jpg.ToArray());
            return ms.ToArray();
        }

        // An RMFR payload with the cursor at (7, 9).
        static byte[] Frame(int seq, int w, int h, params byte[][] tiles)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter wr = new BinaryWriter(ms);
            // Header: byte 1, int seq, then ushorts for width, height, cursor x, cursor y and tile
            // count: 1 + 4 + 10 = 15 bytes before the tiles.
            wr.Write((byte)1); wr.Write(seq);
            foreach (int v in new[] { w, h, 7, 9, tiles.Length }) wr.Write((ushort)v);
            foreach (byte[] t in tiles) wr.Write(t);
            return ms.ToArray();
        }

        [Fact]
        public void FramesLandOnTheCanvasAndAreAcked()
        {
            Open(true);
            ScreenView view = Field<ScreenView>("view");
            // Two tiles side by side fill the 64x32 canvas, so (16, 16) lies in the red tile and
            // (48, 16) in the blue one; JPEG colours are inexact, hence the > 200 checks.
            viewer.OnFrame(Frame(41, 64, 32, Tile(0, 0, Color.Red), Tile(32, 0, Color.Blue)));
            Assert.True(view.Canvas.GetPixel(16, 16).R > 200 && view.Canvas.GetPixel(48, 16).B > 200);
            Assert.Equal(new Point(7, 9), view.RemoteCursor);
            // Zero-sized and shorter than the header: dropped without an ack.
            viewer.OnFrame(Frame(42, 0, 32));
            // 14 bytes is one short of the 15-byte header.
            viewer.OnFrame(Frame(43, 64, 32).Take(14).ToArray());
            // A tile running past the end ends the list; the tile before it and the ack stay.
            viewer.OnFrame(Frame(44, 64, 32, Tile(0, 0, Color.Lime), Tile(32, 0, Color.Red, 1000)));
            Assert.True(view.Canvas.GetPixel(16, 16).G > 200 && view.Canvas.GetPixel(48, 16).B > 200);
            // Parse returns small JSON numbers as int, so the seq values compare equal to boxed
            // ints.
            Assert.Equal(new object[] { 41, 44 }, Sent("ack").Select(m => m["seq"]));
        }

        [Fact]
        public void MouseGoesOutOverThePictureWhileControlIsAllowed()
        {
            Open(true);
            ScreenView view = Field<ScreenView>("view");
            // A wide picture leaves bars above and below it.
            viewer.OnFrame(Frame(1, 640, 64));
            Rectangle d = view.Dest();
            // A point halfway across and a quarter of the way down the picture, with a wheel delta
            // of -120.
            MouseEventArgs over = new MouseEventArgs(MouseButtons.Right, 1, d.X + d.Width / 2, d.Y + d.Height / 4, -120);
            // This press lands in the bar above the picture, so it must send nothing; the first
            // "down" expected later comes from the press over the picture.
            Call(view, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, over.X, d.Y / 2, 0));
            foreach (string e in new[] { "OnMouseMove", "OnMouseDown", "OnMouseUp", "OnMouseWheel" }) Call(view, e, over);
            System.Windows.Forms.Timer timer = Field<System.Windows.Forms.Timer>("moveTimer");
            // Two ticks but one "move" expected: the move waits for the timer, and a tick with no
            // newer move sends nothing.
            Call(timer, "OnTick", EventArgs.Empty);
            Call(timer, "OnTick", EventArgs.Empty);

            List<Dictionary<string, object>> ev = Inputs();
            Assert.Equal(new[] { "down", "up", "wheel", "move" }, ev.Select(e => (string)e["k"]));
            Assert.Equal(new object[] { "right", -120 }, new[] { ev[1]["b"], ev[2]["d"] });
            // Positions go out as fractions of the picture; Parse yields them as decimal, hence
            // the double cast.
            Assert.Equal(0.5, (double)(decimal)ev[0]["x"], 2);
            Assert.Equal(0.25, (double)(decimal)ev[1]["y"], 1);
            Assert.Equal(ev[0]["y"], ev[3]["y"]);

            viewer.SetControl(false);
            foreach (string e in new[] { "OnMouseDown", "OnMouseWheel" }) Call(view, e, over);
            // With control off, the down and wheel add no inputs.
            Assert.Equal(4, Inputs().Count);
        }

        [Fact]
        public void KeysGoOutThroughTheHookAndHeldKeysAreReleased()
        {
            Open(true);
            Point p = viewer.PointToScreen(new Point(viewer.ClientSize.Width / 2, viewer.ClientSize.Height / 2));
            // Real X events: a full press of "a", then "a" held down.
            Process.Start("xdotool", "mousemove " + p.X + " " + p.Y + " key a keydown a").WaitForExit();
            Pump(() => Inputs().Count >= 3);
            // Dropping control while "a" is held must make the viewer send its key-up. The real
            // key-up after that is not sent, so exactly four events are expected.
            viewer.SetControl(false);
            Process.Start("xdotool", "keyup a").WaitForExit();
            Assert.Equal(new object[] { 65, 65, 65, 65 }, Inputs().Select(e => e["vk"]));
            Assert.Equal(new object[] { false, true, false, true }, Inputs().Select(e => e["up"]));
        }

        [Fact]
        public void StatusShowsControlAndFollowsTheFrames()
        {
            Open(false);
            Label status = Field<Label>("status");
            Assert.StartsWith("View only", status.Text);
            viewer.SetControl(true);
            Assert.StartsWith("Mouse & keyboard control: ON", status.Text);

            byte[] frame = Frame(1, 64, 32, Tile(0, 0, Color.Red));
            // Back-dating the fps mark by 2000 ms makes 20 frames read as 10 fps and 20 * length /
            // 1024 / 2 KB/s; the ±1 allows for rounding and elapsed time.
            typeof(ViewerForm).GetField("lastFpsTick", Private).SetValue(viewer, Environment.TickCount - 2000);
            for (int i = 0; i < 20; i++) viewer.OnFrame(frame);
            Call(viewer, "UpdateStatus");
            // 20 frames in 2 s (and the few ms the frames took).
            GroupCollection g = Regex.Match(status.Text, @"(\d+) fps · (\d+) KB/s").Groups;
            Assert.Equal("10", g[1].Value);
            Assert.InRange(int.Parse(g[2].Value), 20 * frame.Length / 1024 / 2 - 1, 20 * frame.Length / 1024 / 2 + 1);
        }

        [Fact]
        public void FullScreenIsBorderlessAndMaximisedUntilPressedAgain()
        {
            Open(true);
            Button fs = Field<Button>("fsBtn");
            fs.PerformClick();
            // The window manager maximises the window a moment later. Mono reads the maximised state
            // back wrongly on 64-bit systems, so the bounds show it.
            Pump(() => viewer.Bounds == Screen.PrimaryScreen.Bounds);
            Assert.Equal(new object[] { FormBorderStyle.None, "Exit full screen" }, new object[] { viewer.FormBorderStyle, fs.Text });
            Assert.Equal(Screen.PrimaryScreen.Bounds, viewer.Bounds);
            fs.PerformClick();
            Assert.Equal(new object[] { FormBorderStyle.Sizable, "Full screen" }, new object[] { viewer.FormBorderStyle, fs.Text });
        }

        [Fact]
        public void StartHandsFramesControlAndTheEndToTheViewer()
        {
            Relay relay = new Relay(socket);
            // Program.Open is private static, so it is reached by reflection and given the same
            // accept message the service would send.
            viewer = (ViewerForm)typeof(Program).GetMethod("Open", Private)
                .Invoke(null, new object[] { relay, "123456789", J.M("t", "accept", "sid", "s1", "name", "Reception PC", "control", true) });
            relay.Start();
            viewer.Show();
            Assert.Equal("ScreenLink Desk - 123 456 789 (Reception PC)", viewer.Text);
            // The relay strips the "RMFR" tag before OnFrame sees the payload.
            socket.Incoming.Add(Tuple.Create(WebSocketMessageType.Binary, Encoding.ASCII.GetBytes("RMFR").Concat(Frame(5, 64, 32)).ToArray()));
            socket.Incoming.Add(Tuple.Create(WebSocketMessageType.Text, Encoding.UTF8.GetBytes(J.ToJson(J.M("t", "control", "on", false)))));
            // The control message reaches the form via BeginInvoke, so it only applies once the
            // loop is pumped.
            Pump(() => Field<Label>("status").Text.StartsWith("View only"));
            Assert.StartsWith("View only", Field<Label>("status").Text);
            Assert.Equal(new Size(64, 32), Field<ScreenView>("view").Canvas.Size);

            // A Close message ends the reader loop; Closed then closes the form through
            // BeginInvoke, which disposes it.
            socket.Incoming.Add(Tuple.Create(WebSocketMessageType.Close, new byte[0]));
            Pump(() => viewer.IsDisposed);
            Assert.True(viewer.IsDisposed);
        }

        [Fact]
        public void IdsAreGroupedAndThePictureIsLetterBoxed()
        {
            Assert.Equal("1 234 567", Ui.FormatId("1234567"));
            ScreenView view = new ScreenView { Size = new Size(400, 400) };
            Assert.Equal(Rectangle.Empty, view.Dest());
            view.Canvas = new Bitmap(200, 100);
            // Scale min(400/200, 400/100) = 2 gives 400x200, centred at y = (400 - 200) / 2 = 100.
            Assert.Equal(new Rectangle(0, 100, 400, 200), view.Dest());
            view.Size = new Size(400, 100);
            // Scale min(2, 1) = 1 gives 200x100, centred at x = 100.
            Assert.Equal(new Rectangle(100, 0, 200, 100), view.Dest());
        }
    }

    // A connected WebSocket in memory: what a test queues is received, what the program sends is kept.
    class FakeSocket : WebSocket
    {
        /// <summary>
        /// ReceiveAsync blocks in Take until a test queues a message; each tuple is delivered
        /// whole, as one message.
        /// </summary>
        public readonly BlockingCollection<Tuple<WebSocketMessageType, byte[]>> Incoming = new BlockingCollection<Tuple<WebSocketMessageType, byte[]>>();
        public readonly List<Dictionary<string, object>> Sent = new List<Dictionary<string, object>>();

        public override WebSocketCloseStatus? CloseStatus => null;
        public override string CloseStatusDescription => null;
        /// <summary>
        /// The socket always reports itself open.
        /// </summary>
        public override WebSocketState State => WebSocketState.Open;
        public override string SubProtocol => null;
        public override void Abort() { }
        public override void Dispose() { }
        public override Task CloseAsync(WebSocketCloseStatus s, string why, CancellationToken c) => Task.FromResult(0);
        public override Task CloseOutputAsync(WebSocketCloseStatus s, string why, CancellationToken c) => Task.FromResult(0);

        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken c)
        {
            Tuple<WebSocketMessageType, byte[]> m = Incoming.Take();
            Array.Copy(m.Item2, 0, buffer.Array, buffer.Offset, m.Item2.Length);
            return Task.FromResult(new WebSocketReceiveResult(m.Item2.Length, m.Item1, true));
        }

        public override Task SendAsync(ArraySegment<byte> data, WebSocketMessageType type, bool end, CancellationToken c)
        {
            // Each sent text message is parsed back, so tests inspect dictionaries rather than
            // JSON strings.
            lock (Sent) Sent.Add(J.Parse(Encoding.UTF8.GetString(data.Array, data.Offset, data.Count)));
            return Task.FromResult(0);
        }
    }
}
