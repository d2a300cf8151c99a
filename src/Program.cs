using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// The start: ScreenLinkDesk.exe <partner ID> [service URL] asks the service for a session with the
// partner and shows it in the viewer.
namespace ScreenLinkDesk
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length == 0)
            {
                MessageBox.Show("Start it with the partner's ID:\nScreenLinkDesk.exe <partner ID> [service URL]", "ScreenLink Desk");
                return;
            }
            string url = (args.Length > 1 ? args[1] : BuildConfig.ServerUrl).TrimEnd('/');
            ClientWebSocket socket = new ClientWebSocket();
            try
            {
                // http -> ws, https -> wss.
                socket.ConnectAsync(new Uri(Regex.Replace(url, "^http", "ws") + "/relay"), CancellationToken.None).Wait();
            }
            catch (Exception e)
            {
                MessageBox.Show("The ScreenLink Desk service at " + url + " can't be reached:\n" + e.GetBaseException().Message, "ScreenLink Desk");
                return;
            }
            Relay relay = new Relay(socket);
            Dictionary<string, object> answer = null;
            ManualResetEvent answered = new ManualResetEvent(false);
            relay.Message += delegate(Dictionary<string, object> m) { if (answer == null) answer = m; answered.Set(); };
            relay.Closed += delegate { answered.Set(); };
            relay.Start();
            relay.Send(J.M("t", "req", "to", args[0]));
            answered.WaitOne(TimeSpan.FromSeconds(30));
            if (answer == null || (string)answer["t"] != "accept")
            {
                MessageBox.Show("No session with " + Ui.FormatId(args[0]) + ":\n" + (answer == null ? "The service did not answer." : answer["msg"]), "ScreenLink Desk");
                relay.Close();
                return;
            }
            Application.Run(Open(relay, args[0], answer));
            // Closing the connection ends the session for the partner too.
            relay.Close();
        }

        // The viewer for an accepted session, fed by the relay.
        static ViewerForm Open(Relay relay, string peerId, Dictionary<string, object> accept)
        {
            ViewerForm form = new ViewerForm(relay, (string)accept["sid"], peerId, (string)accept["name"], (bool)accept["control"]);
            relay.Frame += form.OnFrame;
            // SetControl and Close touch controls, so they run on the UI thread; before the window
            // exists or once it is gone, BeginInvoke throws and there is nothing to update.
            relay.Message += delegate(Dictionary<string, object> m)
            {
                if ((string)m["t"] == "control")
                    try { form.BeginInvoke((Action)(() => form.SetControl((bool)m["on"]))); } catch { }
            };
            relay.Closed += delegate { try { form.BeginInvoke((Action)form.Close); } catch { } };
            return form;
        }
    }
}
