// Stand-in for the instrument, a device that is not here: a plain TCP server on 127.0.0.1 that
// answers the instrument protocol (one message a line, as ClientInterface sends it) from its
// own state (a controller C0 and its modules, each with a small configuration). It is not the
// instrument's firmware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelteTor.Stubs
{
    /// <summary>
    /// 仪器替身：控制器C0和若干模块，每个模块有自己的配置
    /// </summary>
    public class InstrumentStub
    {
        readonly TcpListener _listener;
        readonly List<TcpClient> _clients = new List<TcpClient>();

        /// <summary>
        /// 每个模块的配置，按模块地址
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Modules { get; } = new Dictionary<string, Dictionary<string, string>>();
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>
        /// port 为 0 时由系统分配端口
        /// </summary>
        public InstrumentStub(int port, IEnumerable<string> modules)
        {
            foreach (string module in modules)
            {
                Modules[module] = new Dictionary<string, string> { { "Device", "NONE" }, { "Range", "100" } };
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9001;
            string[] modules = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "D1", "D2" };
            InstrumentStub stub = new InstrumentStub(port, modules);
            stub.Start();
            Console.WriteLine($"Instrument stand-in (not the real instrument) on 127.0.0.1:{stub.Port}, modules {string.Join(" ", modules)}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }
        public void Stop()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(c => c.Dispose());
                _clients.Clear();
            }
        }
        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }
        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Console.WriteLine("<< " + line);
                        string reply = Answer(line);
                        if (reply == null)
                        {
                            continue;
                        }
                        Console.WriteLine(">> " + reply);
                        byte[] bytes = Encoding.UTF8.GetBytes(reply + "\n");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception)
            {
                // the client went away
            }
        }
        /// <summary>
        /// AAxxNNCommand[ args]: the reply repeats header and command, then its result; no reply
        /// to an unknown address.
        /// </summary>
        string Answer(string line)
        {
            int space = line.IndexOf(' ');
            string head = space < 0 ? line : line.Substring(0, space);
            string args = space < 0 ? "" : line.Substring(space + 1);
            if (head.Length < 7)
            {
                return null;
            }
            string address = head.Substring(0, 2);
            string command = head.Substring(6);
            lock (Modules)
            {
                if (address == "C0")
                {
                    return head + " " + (command == "XID" ? string.Join(" ", Modules.Keys) : "OK");
                }
                Dictionary<string, string> config;
                if (!Modules.TryGetValue(address, out config))
                {
                    return null;
                }
                switch (command)
                {
                    case "CalRead":
                        return head + " " + string.Join(" ", config.Select(c => c.Key + "=" + c.Value));
                    case "CalInit":
                        config.Clear();
                        break;
                    case "CalText":
                        int eq = args.IndexOf('=');
                        if (eq > 0)
                        {
                            config[args.Substring(0, eq)] = args.Substring(eq + 1);
                        }
                        break;
                }
                return head + " OK";
            }
        }
    }
}
