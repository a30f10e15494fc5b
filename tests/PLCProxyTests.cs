/*
 * Drives the PLC proxy end to end through the console program, the notification service and direct
 * calls. Parameters are written to a file in the temp directory, and data for the real driver to
 * files in the working directory. Parallel runs are disabled because every test points the one
 * static parameters-file path somewhere and uses the same process-wide services, and the first
 * test also redirects the console. Start writes parameters and returns an initialized proxy; Post
 * and Read send requests as an outside client would.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TALTALOR.PeripheralProxy.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Cimetrix.CimControlFramework.Configuration;
    using Cimetrix.CimControlFramework.Notifications;
    using Cimetrix.Library;
    using Cimetrix.Value;
    using TALTALOR.Common.Base;
    using TALTALOR.Common.Equipment;
    using Xunit;

    public class PLCProxyTests
    {
        [Fact]
        public void Start_InitializesFromTheParametersFile_AnswersTypedRequests_AndShutsDownAtEndOfInput()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Two typed lines: a ConnectServer request with no parameters, then a four-byte float
            // read at DB300.20; end of input then makes Main shut down.
            Console.SetIn(new StringReader("ConnectServer\nReadSensor DataType=132 Db=300 StartByteAdr=20 StrCount=4 datatype=float\n"));
            // The path climbs from the test build output to the program's own parameters file,
            // which decides the mode and values here.
            Program.Main(new[] { Path.Combine(AppContext.BaseDirectory, "../../../../src/Parameters.txt") });
            Console.SetOut(console);

            // Drops blank lines and the event and registration lines (those starting "PLC." or
            // "Variables"), leaving the initialize result, the two responses and the shutdown
            // result.
            string[] answers = output.ToString().Split(Environment.NewLine).Where(l => l.Length > 0 && !l.StartsWith("PLC.") && !l.StartsWith("Variables")).ToArray();
            Assert.Equal(new[] { "Succeeded", "Accepted", "Accepted ReadSensor=23.2", "Succeeded" }, answers);
        }

        [Fact]
        public void Monitoring_PublishesTheSevenValues_AndWarnsOnlyWhenTheSetValueIsOutsideTheWindow()
        {
            // Seven addresses from 16 to 40 in steps of 4; the last holds text that is not a
            // number.
            string[] plc = { "PLCSim.DB300.16=23.4", "PLCSim.DB300.20=24", "PLCSim.DB300.24=18.5", "PLCSim.DB300.28=16.2", "PLCSim.DB300.32=19.8", "PLCSim.DB300.36=3.2", "PLCSim.DB300.40=n/a" };
            PLCProxy proxy = Start(plc.Append("ECS.TempSensor.SetValue=23").Append("ECS.TempSensor.Warning=1").ToArray());
            WaitForCycle(proxy);

            var published = new[] { proxy.mTemperatureOfAirShowerFab, proxy.mTemperatureOfAirShowerCtrl, proxy.mTemperatureOfWaterFab, proxy.mTemperatureOfWaterAirShowerIn, proxy.mTemperatureOfWaterAirShowerOut, proxy.mPressureOfWaterFab, proxy.mFlowOfWaterFab };
            // The published values are expected in this order: "24" comes back as the double 24.0,
            // and the non-numeric "n/a" as -1.0.
            Assert.Equal(new object[] { 23.4, 24.0, 18.5, 16.2, 19.8, 3.2, -1.0 }, published.Select(v => v.Value));
            Assert.False(proxy.mlightTower.IsWarning);

            // The rewrite also drops the ECS.TempSensor.Warning line; with SetValue 22.5 the light
            // tower is expected to warn.
            Configure(plc.Append("ECS.TempSensor.SetValue=22.5").ToArray());
            WaitForCycle(proxy);
            Assert.True(proxy.mlightTower.IsWarning);
        }

        [Fact]
        public void DisConnectSerVer_IsAccepted_AndClearsIsConnected()
        {
            PLCProxy proxy = Start();

            // Answer compares code and error code together, so an accepted response must also
            // carry an empty error code; the service name is matched with exactly this casing.
            Assert.Equal((ResponseCode.Accepted, string.Empty), Answer(Post("DisConnectSerVer")));
            Assert.False((bool)proxy.mIsConnected.Value);
        }

        [Fact]
        public void Shutdown_DisconnectsAndEndsInNone_AndASecondShutdownSucceeds()
        {
            PLCProxy proxy = Start();

            Assert.False(proxy.Shutdown().WaitForCompletion().Failed);
            // After shutdown the module is expected to be in state None with IsConnected false.
            Assert.Equal((CustomModuleState.None, false), (proxy.mModuleState, (bool)proxy.mIsConnected.Value));
            Assert.False(proxy.Shutdown().WaitForCompletion().Failed);
        }

        [Fact]
        public void ChangingTheMode_AndInitializingAgain_RebuildsTheDriver()
        {
            File.WriteAllLines("127.0.0.1.plc", new[] { "DB300.20 41 BC 00 00" });
            PLCProxy proxy = Start("PLCSim.DB300.20=21.5", "PLC.IPAddress=127.0.0.1");
            Assert.Equal("21.5", Read(20, "float").Values["ReadSensor"]);

            // Same parameters plus SimMode=Real; the second Initialize reads the mode again, and
            // the next read must come from the data file.
            Configure("PLCSim.DB300.20=21.5", "PLC.IPAddress=127.0.0.1", "PLC.SimMode=Real");
            proxy.Initialize().WaitForCompletion();
            Assert.Equal("23.5", Read(20, "float").Values["ReadSensor"]);
        }

        [Fact]
        public void ConnectServer_WithADriverThatCannotBeCreated_IsRejected_AndReadSensorThenFailsCheckState()
        {
            // An empty parameters file means simulator mode with no simulated values.
            Configure();
            // Neither type name can be loaded, so no driver can be built in either mode.
            var proxy = new PLCProxy("PLC", new BaseLightTower(), "No.Such.Driver,Nowhere", "No.Such.Driver,Nowhere");
            proxy.Initialize().WaitForCompletion();

            Assert.Equal((ResponseCode.Rejected, "15002"), Answer(Post("ConnectServer")));
            Assert.Equal(CustomModuleState.Error, proxy.mModuleState);
            // Once in Error, CheckState is expected to reject later reads with 15000 before any
            // driver is used.
            Assert.Equal((ResponseCode.Rejected, "15000"), Answer(Read(20, "float")));
        }

        [Fact]
        public void ReadSensor_InSimulatorMode_AnswersTheParameter_AndAnAddressWithoutOneIsRejected()
        {
            PLCProxy proxy = Start("PLCSim.DB300.20=23.5");

            Assert.Equal("23.5", Read(20, "float").Values["ReadSensor"]);
            // Address 24 has no PLCSim parameter, so the read fails with 15009 and the module is
            // expected to go to Error.
            Assert.Equal((ResponseCode.Rejected, "15009"), Answer(Read(24, "float")));
            Assert.Equal(CustomModuleState.Error, proxy.mModuleState);
        }

        [Fact]
        public void ReadSensor_InRealMode_DecodesTheDataBlocks_AndAPLCWithoutDataIsRejected()
        {
            // Two blocks: 23.5 at byte 20 and the ASCII bytes of "ABCD" at byte 24; the format
            // "int" is then expected to be rejected with 15009.
            File.WriteAllLines("127.0.0.1.plc", new[] { "DB300.20 41 BC 00 00", "DB300.24 41 42 43 44" });
            Start("PLC.SimMode=Real", "PLC.IPAddress=127.0.0.1");

            Assert.Equal("23.5", Read(20, "float").Values["ReadSensor"]);
            Assert.Equal("ABCD", Read(24, "string").Values["ReadSensor"]);
            Assert.Equal((ResponseCode.Rejected, "15009"), Answer(Read(20, "int")));

            // Without the data file no PLC answers at that address, so Initialize is expected to
            // fail with 15002 and a later ConnectServer to be rejected with the same code.
            File.Delete("127.0.0.1.plc");
            Configure("PLC.SimMode=Real", "PLC.IPAddress=127.0.0.1");
            PLCProxy unreachable = Program.CreatePLCProxy();
            Assert.Equal("15002", unreachable.Initialize().WaitForCompletion().ErrorCode);
            Assert.Equal(CustomModuleState.Error, unreachable.mModuleState);
            Assert.Equal((ResponseCode.Rejected, "15002"), Answer(Post("ConnectServer")));
        }

        private static PLCProxy Start(params string[] parameters)
        {
            Configure(parameters);
            PLCProxy proxy = Program.CreatePLCProxy();
            proxy.Initialize().WaitForCompletion();
            return proxy;
        }

        private static void Configure(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "PLCProxyTests.txt");
            // Written to a side file and then moved over the target, so the proxy thread, which
            // may read the parameters at any moment, finds a whole file rather than one still
            // being written.
            File.WriteAllLines(path + ".new", lines);
            File.Move(path + ".new", path, true);
            ConfigurationClientService.FilePath = path;
        }

        /// <summary>Waits for two whole cycles, so that the second began after this call.</summary>
        private static void WaitForCycle(PLCProxy proxy)
        {
            // mFlowOfWaterFab is the marker because the test expects it to be written on every
            // cycle; if 10 seconds pass without that, the wait gives up silently and the
            // assertions that follow decide the result.
            for (int pass = 0; pass < 2; pass++)
            {
                proxy.mFlowOfWaterFab.Value = double.NaN;
                proxy.ThreadEvent.Set();
                SpinWait.SpinUntil(() => !double.IsNaN((double)proxy.mFlowOfWaterFab.Value), 10000);
            }
        }

        private static (ResponseCode, string) Answer(Response response)
        {
            return (response.Code, response.ErrorCode);
        }

        private static Response Post(string service, Dictionary<string, object> parameters = null)
        {
            // A request without parameters gets an empty dictionary rather than null.
            var request = new Request("PLC", service, parameters ?? new Dictionary<string, object>());
            return ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostRequest(request);
        }

        private static Response Read(int startByteAdr, string datatype)
        {
            // Always four bytes from data block 300; only the start address and the format vary.
            return Post("ReadSensor", new Dictionary<string, object>
            {
                { "DataType", new BiValue((int)S7.Net.DataType.DataBlock) }, { "Db", new BiValue(300) }, { "StartByteAdr", new BiValue(startByteAdr) },
                { "StrCount", new BiValue(4) }, { "datatype", new BiValue(datatype) }
            });
        }
    }
}
