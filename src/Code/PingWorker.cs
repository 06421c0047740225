/*
 * Runs a polling loop on a thread of its own: every five seconds it pings a host and writes the
 * round-trip time, the failure status, or "-" into a form label through the form's thread-safe
 * setter. The host comes from a delegate read again before each ping, so it can change while the
 * loop runs, and RequestStop ends the loop.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace DorlaDex.Code
{
    /// <summary>Every five seconds pings a host on its own thread and shows the answer in a label of the form.</summary>
    public class PingWorker
    {
        private volatile bool _shouldStop;
        private readonly FMain _form;
        private readonly Label _answer;
        private readonly Func<string> _host;

        public PingWorker(FMain form, Label answer, Func<string> host)
        {
            _form = form;
            _answer = answer;
            _host = host;
        }

        public void DoWork()
        {
            using (Ping ping = new Ping())
                for (int tick = 1; !_shouldStop; tick++)
                {
                    // Sleeping 100 ms per tick and pinging only on every 50th tick gives 50 × 100
                    // ms = 5 s between pings, while a stop request is still seen within about 100
                    // ms.
                    Thread.Sleep(100);
                    if (tick % 50 != 0) continue;
                    string host = _host(), answer = "-";
                    try
                    {
                        if (!String.IsNullOrEmpty(host))
                        {
                            PingReply reply = ping.Send(host, 1000);
                            answer = host + ": " + (reply.Status == IPStatus.Success ? reply.RoundtripTime + " ms" : reply.Status.ToString());
                        }
                        _form.SetControlPropertyThreadSafe(_answer, "Text", answer);
                    }
                    catch (Exception) { }
                }
        }

        public void RequestStop() { _shouldStop = true; }
    }
}
