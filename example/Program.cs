/*
 * Runs the library's steps strictly in order. It sends the instrument's selected command list,
 * blocks until the tool reports the auto-send marker, and disconnects. Then it applies the model
 * to the instrument and waits for that to finish. Only with the three database arguments does it
 * also create, store and read back a module record. Any failure before the database step shows up
 * only in the printed messages, not in the exit code.
 */
using System;
using System.Threading;
using PelteTor.Modules;
using PelteTor.Service;
using PelteTor.Service.Utilities;
using Tool = PelteTor.Service.CmdTool.CmdTool;

namespace PelteTor.Example
{
    /// <summary>
    /// The library in use: CmdTool sends the selected list, DBoardConfiger sets the model on every
    /// module, and UniDBService stores a module under a new serial.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly three or six arguments are accepted; any other count prints usage and exits
            // with 1.
            if (args.Length != 3 && args.Length != 6)
            {
                Console.WriteLine("usage: Example <instrument ip> <port> <model> [<db ip> <db user> <db password>]");
                return 1;
            }
            string ip = args[0];
            // int.Parse throws on a non-numeric port instead of returning an error code.
            int port = int.Parse(args[1]);
            string model = args[2];

            ManualResetEventSlim sent = new ManualResetEventSlim();
            Tool tool = Tool.GetInstance();
            // The callback releases the wait below on the first message that starts with the
            // marker text.
            tool.MessageAdded = msg =>
            {
                Console.WriteLine(msg);
                if (msg.StartsWith("------自动发送"))
                {
                    sent.Set();
                }
            };
            tool.Init();
            Console.WriteLine("Lists: " + string.Join(", ", tool.CmdFiles) + "; selected: " + tool.SelectedCmdFile);
            tool.Connect(ip, port);
            // Polls for at most 50 × 100 ms, about 5 s, and then goes on to auto-send even if no
            // connection was made.
            for (int i = 0; i < 50 && !tool.IsConnected(); i++)
            {
                Thread.Sleep(100);
            }
            tool.StartAutoSend();
            // The wait has no timeout, so Main blocks here until the callback sees the marker.
            sent.Wait();
            tool.DisConnect();

            // Wait() blocks until the model has been set; the percent is right-aligned to three
            // characters, so 5 prints as "[  5%]".
            DBoardConfiger.GetInstance().SetModelAsync(ip, port, model,
                info => Console.WriteLine($"[{info.Percent,3}%] {info.Information}")).Wait();

            if (args.Length == 6)
            {
                UniDBService db = UniDBService.GetInstance();
                // Returns 1 if the database cannot be reached, after the instrument steps are
                // already done.
                if (!db.Init(args[3], args[4], args[5]))
                {
                    return 1;
                }
                string sn = db.GetNewModelSN(SEPC.SN_HEADER.Module);
                Console.WriteLine("New serial: " + sn);
                db.InsertModuleData(new DBModuleData { SN = sn, PN = model, Oper = "example", WorkStation = Environment.MachineName });
                // Reads the record back by serial to show what was stored, including id and
                // DataCreated, which the inserted object left at their defaults.
                DBModuleData read = db.GetModuleData(sn);
                Console.WriteLine($"Stored: id={read.id} SN={read.SN} PN={read.PN} Oper={read.Oper} WorkStation={read.WorkStation} Created={read.DataCreated}");
            }
            return 0;
        }
    }
}
