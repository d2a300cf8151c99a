using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

// The session's one WebSocket to the ScreenLink Desk service: JSON text messages both ways, and
// binary frames from the partner.
namespace ScreenLinkDesk
{
    class Relay
    {
        readonly WebSocket socket;
        readonly object sendGate = new object();

        public event Action<Dictionary<string, object>> Message;
        // RMFR payloads, without the tag.
        public event Action<byte[]> Frame;
        // The connection ended, from either side.
        public event Action Closed;

        public Relay(WebSocket connected)
        {
            socket = connected;
        }

        // The handlers run on the reader's thread.
        public void Start()
        {
            new Thread(Read) { IsBackground = true }.Start();
        }

        // One message at a time: the UI thread, the frame thread and the keyboard hook all send.
        public void Send(Dictionary<string, object> m)
        {
            byte[] b = Encoding.UTF8.GetBytes(J.ToJson(m));
            lock (sendGate)
            {
                // A message to a connection that has ended is dropped; the reader reports the end.
                try { socket.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
                catch (Exception) { }
            }
        }

        public void Close()
        {
            lock (sendGate)
            {
                try { socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(); }
                catch (Exception) { }
            }
        }

        void Read()
        {
            byte[] buf = new byte[64 * 1024];
            while (true)
            {
                MemoryStream whole = new MemoryStream();
                WebSocketReceiveResult r;
                try
                {
                    do
                    {
                        r = socket.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                        whole.Write(buf, 0, r.Count);
                    } while (!r.EndOfMessage);
                }
                catch (AggregateException) { break; }
                if (r.MessageType == WebSocketMessageType.Close) break;
                byte[] data = whole.ToArray();
                if (r.MessageType == WebSocketMessageType.Text)
                    Message?.Invoke(J.Parse(Encoding.UTF8.GetString(data)));
                else if (data.Length >= 4 && Encoding.ASCII.GetString(data, 0, 4) == "RMFR")
                {
                    byte[] payload = new byte[data.Length - 4];
                    Buffer.BlockCopy(data, 4, payload, 0, payload.Length);
                    Frame?.Invoke(payload);
                }
            }
            Closed?.Invoke();
        }
    }
}
