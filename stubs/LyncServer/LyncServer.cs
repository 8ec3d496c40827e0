// Stand-in for the Lync server (see README.md): signs endpoints in by SIP URI and passes one text
// line per message between them, "KIND TO FROM ID [ARGUMENT]", over loopback TCP. It answers for
// itself to REGISTER, UNREGISTER, JOIN and LEAVE, and for a conference to INVITE while anyone has joined it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace LyncServer
{
    /// <summary>
    /// Accepts loopback connections and reads space-separated lines of the form KIND TO FROM ID. It
    /// maps each registered URI to its connection's writer, and each conference URI to its members,
    /// with both maps guarded by a lock on the endpoint map. REGISTER, UNREGISTER, JOIN and LEAVE
    /// are answered by the server itself. Other lines go to a registered recipient; otherwise a
    /// conference that has members answers INVITE with ACCEPT and drops everything else, and an
    /// unknown target gets NOTFOUND.
    /// </summary>
    public class LyncServer
    {
        public const int Port = 5061;

        private readonly Dictionary<string, StreamWriter> _endpoints = new Dictionary<string, StreamWriter>();
        private readonly Dictionary<string, HashSet<string>> _conferences = new Dictionary<string, HashSet<string>>();
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, Port);

        public void Start()
        {
            _listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync());
            }
        }

        /// <summary>
        /// An endpoint whose connection closes is signed out and leaves its conferences.
        /// </summary>
        private async Task ServeAsync(TcpClient client)
        {
            string signedIn = null;
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            try
            {
                var reader = new StreamReader(client.GetStream());
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    string[] parts = line.Split(' ');
                    if (parts[0] == "REGISTER")
                    {
                        signedIn = parts[2];
                    }
                    Handle(line, parts[0], parts[1], parts[2], parts[3], writer);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                lock (_endpoints)
                {
                    if (signedIn != null && _endpoints.TryGetValue(signedIn, out var current) && current == writer)
                    {
                        _endpoints.Remove(signedIn);
                    }
                    foreach (var members in _conferences.Values)
                    {
                        members.Remove(signedIn);
                    }
                }
                client.Dispose();
            }
        }

        private void Handle(string line, string kind, string to, string from, string id, StreamWriter sender)
        {
            StreamWriter receiver;
            string answer;
            lock (_endpoints)
            {
                _conferences.TryGetValue(to, out var members);
                switch (kind)
                {
                    case "REGISTER":
                        _endpoints[from] = sender;
                        answer = "OK";
                        break;
                    case "UNREGISTER":
                        if (_endpoints.TryGetValue(from, out receiver) && receiver == sender)
                        {
                            _endpoints.Remove(from);
                        }
                        answer = "OK";
                        break;
                    case "JOIN":
                        if (members == null)
                        {
                            _conferences[to] = members = new HashSet<string>();
                        }
                        members.Add(from);
                        answer = "OK";
                        break;
                    case "LEAVE":
                        answer = members != null && members.Remove(from) ? "OK" : "NOTFOUND";
                        break;
                    default:
                        if (_endpoints.TryGetValue(to, out receiver))
                        {
                            Write(receiver, line);
                            return;
                        }
                        if (members != null && members.Count > 0)
                        {
                            // The conference answers an invitation; the rest of its media is dropped.
                            if (kind != "INVITE")
                            {
                                return;
                            }
                            answer = "ACCEPT";
                        }
                        else
                        {
                            answer = "NOTFOUND";
                        }
                        break;
                }
            }
            Write(sender, string.Join(" ", answer, from, to, id));
        }

        private static void Write(StreamWriter writer, string line)
        {
            lock (writer)
            {
                try
                {
                    writer.WriteLine(line);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
            }
        }
    }
}
