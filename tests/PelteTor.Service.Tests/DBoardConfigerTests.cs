/*
 * Drives DBoardConfiger.SetModelAsync against an InstrumentStub on the loopback address and checks
 * the progress reports passed to its callback. On success the reports carry the connect step at
 * 10, D3's configuration before and after the change at 70, and a final successful report at 100,
 * and every stub module ends holding Device=PT100 then Range=100. A null callback yields a task
 * that is already complete, and a port with no listener ends in one failed report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelteTor.DataDef;
using PelteTor.Service.Utilities;
using PelteTor.Stubs;
using Xunit;

namespace PelteTor.Service.Tests
{
    public class DBoardConfigerTests
    {
        readonly DBoardConfiger _configer = DBoardConfiger.GetInstance();

        [Fact]
        public async Task SetModelAsync_WritesTheModelIntoEveryModule()
        {
            // A three-module stub of its own, so the shared two-module Instrument.Stub keeps its
            // configuration and D3 appears in the reports.
            InstrumentStub stub = Instrument.StartStub("D1", "D2", "D3");
            List<string> stages = new List<string>();
            UpgradeInfo last = null;
            // Every report is kept as "percent text" for Assert.Contains, and last holds the final
            // one for the 100 and result checks.
            await _configer.SetModelAsync("127.0.0.1", stub.Port, "PT100", info =>
            {
                stages.Add(info.Percent + " " + info.Information);
                last = info;
            });
            // Stopped before the asserts, so a failing assert does not leave the stub listening.
            stub.Stop();

            Assert.Contains("10 连接接口控制器成功", stages);
            Assert.Contains("70 D3模块配置信息:Device=NONE", stages);
            Assert.Contains("70 D3模块配置:Device=PT100", stages);
            Assert.Equal(100, last.Percent);
            Assert.False(last.IsUpdating);
            Assert.True(last.Result);
            foreach (Dictionary<string, string> config in stub.Modules.Values)
            {
                Assert.Equal(new[] { "Device=PT100", "Range=100" }, config.Select(c => c.Key + "=" + c.Value));
            }
        }

        [Fact]
        public async Task SetModelAsync_FailsWithoutInstrument_AndDoesNothingWithoutCallback()
        {
            // Even with Instrument.Stub listening, a null callback gives a task that is already
            // completed.
            Assert.True(_configer.SetModelAsync("127.0.0.1", Instrument.Stub.Port, "PT100", null).IsCompleted);

            UpgradeInfo last = null;
            await _configer.SetModelAsync("127.0.0.1", Instrument.ClosedPort(), "PT100", info => last = info);
            Assert.Equal("连接仪器失败", last.Information);
            Assert.False(last.IsUpdating);
            Assert.False(last.Result);
        }
    }
}
