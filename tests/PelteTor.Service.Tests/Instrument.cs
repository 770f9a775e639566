using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PelteTor.Stubs;
using Xunit;

// The jobs share singletons and one instrument stand-in: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelteTor.Service.Tests
{
    /// <summary>
    /// The instrument stand-in (controller and modules D1, D2) on a free port of 127.0.0.1, and a
    /// port on which nothing listens.
    /// </summary>
    static class Instrument
    {
        public static readonly InstrumentStub Stub = StartStub("D1", "D2");

        public static InstrumentStub StartStub(params string[] modules)
        {
            InstrumentStub stub = new InstrumentStub(0, modules);
            stub.Start();
            return stub;
        }
        public static int ClosedPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        /// <summary>
        /// Waits until the messages hold one that passes the test, and gives its index.
        /// </summary>
        public static int WaitFor(List<string> messages, Func<string, bool> test, int timeout = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while (true)
            {
                lock (messages)
                {
                    int index = messages.FindIndex(m => test(m));
                    if (index >= 0)
                    {
                        return index;
                    }
                    Assert.True(DateTime.Now < end, "no such message in: " + string.Join(" | ", messages));
                }
                Thread.Sleep(50);
            }
        }
    }
}
