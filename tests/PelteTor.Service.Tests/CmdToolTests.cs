/*
 * xUnit tests that drive CmdTool against the InstrumentStub server and check the text lines the
 * tool reports through MessageAdded. The constructor calls DeInit then Init on the instance
 * GetInstance returns and starts a fresh message list; Dispose disconnects. Tests therefore rely
 * on this reset to clear what a previous test left behind. The shared Instrument helper waits on
 * the collected messages and supplies the server port and a closed port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteTor.Service.CmdTool;
using PelteTor.Stubs;
using Xunit;
using Tool = PelteTor.Service.CmdTool.CmdTool;

namespace PelteTor.Service.Tests
{
    public class CmdToolTests : IDisposable
    {
        readonly Tool _tool = Tool.GetInstance();
        readonly List<string> _messages = new List<string>();
        readonly int _port = Instrument.Stub.Port;

        public CmdToolTests()
        {
            _tool.DeInit();
            _tool.Init();
            // The list is locked while adding because the test thread reads it while the tool is
            // reporting.
            _tool.MessageAdded = m =>
            {
                lock (_messages)
                {
                    _messages.Add(m);
                }
            };
        }
        public void Dispose()
        {
            _tool.DisConnect();
            // The callback is cleared so later activity on the same instance does not write into
            // this test's list.
            _tool.MessageAdded = null;
        }
        List<string> Mesgs()
        {
            return _tool.CurCmdList.Cmds.Select(c => c.Mesg).ToList();
        }
        int WaitFor(string message)
        {
            return Instrument.WaitFor(_messages, m => m == message);
        }
        void ConnectToStub()
        {
            _tool.Connect("127.0.0.1", _port);
            WaitFor($"Connect to (127.0.0.1:{_port}) successfully");
        }

        [Fact]
        public void Init_LoadsListFilesThenDevices_AndSelectsTheFirst()
        {
            // The first two list files are sorted before comparing because their order is not
            // fixed; the device list comes third and is the last entry.
            Assert.Equal(new[] { "A", "B" }, _tool.CmdFiles.Take(2).OrderBy(f => f));
            Assert.Equal("Instrument", _tool.CmdFiles[2]);
            Assert.Equal(3, _tool.CmdFiles.Count);
            Assert.Equal("C0..00XID", _tool.CmdShortCut.Cmds[0].Mesg);
            Assert.Equal(_tool.CmdFiles[0], _tool.SelectedCmdFile);
            // The expected first command depends on which list file happened to come first.
            Assert.Equal(_tool.CmdFiles[0] == "A" ? "C0..00XID" : "D2..00CalRead", Mesgs()[0]);
        }

        [Fact]
        public void SelectedCmdFile_GivesTheList_TheDevicesListsJoined_OrNothing()
        {
            _tool.SelectedCmdFile = "B";
            Assert.Equal(new[] { "D2..00CalRead", "D2..00Status" }, Mesgs());
            _tool.SelectedCmdFile = "Instrument";
            // Selecting the device list gives the commands of the other lists joined; an unknown
            // name gives an empty list rather than an error.
            Assert.Equal(new[] { "C0..00XID", "D1..00CalRead", "D2..00CalRead", "D2..00Status" }, Mesgs());
            _tool.SelectedCmdFile = "NoSuchList";
            Assert.Empty(Mesgs());
        }

        [Fact]
        public void ConnectAndDisConnect_ReportEachStep()
        {
            ConnectToStub();
            // The first reported line must be the connection attempt, before the success message.
            Assert.Equal($"Try to connect (127.0.0.1:{_port})", _messages[0]);
            Assert.True(_tool.IsConnected());
            _tool.DisConnect();
            WaitFor($"Disconnect (127.0.0.1:{_port})");
            Assert.False(_tool.IsConnected());

            // Connecting to a port with nothing listening must report failure and leave the tool
            // disconnected.
            int closed = Instrument.ClosedPort();
            _tool.Connect("127.0.0.1", closed);
            WaitFor($"Connect to (127.0.0.1:{closed}) failed");
            Assert.False(_tool.IsConnected());
        }

        [Fact]
        public void Send_ShowsTheCommandThenTheAnswer()
        {
            ConnectToStub();
            _tool.Send("C0..00XID");
            int sent = WaitFor("[发送]C0..00XID");
            // The sent line must be reported before the answer, and the server answers XID with
            // its module addresses.
            Assert.True(sent < WaitFor("[接收]C0..00XID D1 D2"));
        }

        [Fact]
        public void SendCmd_MovesToTheItemsEndpoint()
        {
            // A second server that has only module D7.
            InstrumentStub other = Instrument.StartStub("D7");
            try
            {
                ConnectToStub();
                // An item carrying its own IP and port moves the connection there, which
                // Status.Port confirms.
                _tool.SendCmd(new CmdItem { Mesg = "D7..00CalRead", IP = "127.0.0.1", Port = other.Port });
                WaitFor("[接收]D7..00CalRead Device=NONE Range=100");
                Assert.Equal(other.Port, _tool.Status.Port);
            }
            finally
            {
                other.Stop();
            }
        }

        [Fact]
        public void StartAutoSend_RewritesDCommands_AndCountsOnlyUnansweredWaits()
        {
            ConnectToStub();
            _tool.SelectedCmdFile = "NoSuchList";
            _tool.CurCmdList.Cmds.AddRange(new[]
            {
                // Sent as D2 while the list keeps D1; its answer arrives while the next command
                // waits, and is not taken for that one.
                new CmdItem { Mesg = "D1..00CalRead", WaitTime = 0 },
                new CmdItem { Mesg = "E9..00Ping", WaitTime = 800 },
                new CmdItem { Mesg = "C0..00XID", WaitTime = 2000 },
                new CmdItem { Mesg = "E9..00Ping", WaitTime = 0, Interval = 100 },
                // Its space comes before index 4.
                new CmdItem { Mesg = "E9 Ping", WaitTime = 0 },
            });
            // The argument "D2" is the address that D commands are sent to.
            _tool.StartAutoSend("D2");
            WaitFor("------自动发送结束--------");

            Assert.Equal("D1..00CalRead", _tool.CurCmdList.Cmds[0].Mesg);
            // Waits for this answer, which proves the command went out addressed to D2.
            Instrument.WaitFor(_messages, m => m.StartsWith("[接收]D2..00CalRead Device="));
            // The stub never answers E9; only the E9 item with an 800 ms wait counts as a fault,
            // while the zero-wait E9 items do not.
            Assert.Equal(1, _tool.Status.FaultCount);
            Assert.Equal(100, _tool.Status.ProgressSending);
            Assert.False(_tool.Status.IsAutoSending);
        }

        [Fact]
        public void StartAutoSend_WithIsLoopSend_GoesRoundUntilStopped()
        {
            ConnectToStub();
            _tool.SelectedCmdFile = "NoSuchList";
            _tool.CurCmdList.Cmds.Add(new CmdItem { Mesg = "C0..00XID", WaitTime = 1000, Interval = 100 });
            _tool.Status.IsLoopSend = true;
            try
            {
                _tool.StartAutoSend();
                // Waits until the same command has been answered at least three times, which
                // proves the list is being repeated.
                Instrument.WaitFor(_messages, m => _messages.Count(s => s == "[接收]C0..00XID D1 D2") >= 3);
                _tool.StopAutoSend();
                WaitFor("------自动发送结束--------");
            }
            finally
            {
                // Reset in finally because the flag would otherwise carry over to later tests on
                // the same instance.
                _tool.Status.IsLoopSend = false;
            }
            // Every resent command was answered within its 1000 ms wait, so no fault is counted.
            Assert.Equal(0, _tool.Status.FaultCount);
        }
    }
}
