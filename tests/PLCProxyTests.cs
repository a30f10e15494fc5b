[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TALTALOR.PeripheralProxy.Tests
{
    using System.Collections.Generic;
    using System.IO;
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
        public void ConnectServer_WithADriverThatCannotBeCreated_IsRejected_AndReadSensorThenFailsCheckState()
        {
            Configure();
            var proxy = new PLCProxy("PLC", new BaseLightTower(), "No.Such.Driver,Nowhere", "No.Such.Driver,Nowhere");
            proxy.Initialize().WaitForCompletion();

            Assert.Equal((ResponseCode.Rejected, "15002"), Answer(Post("ConnectServer")));
            Assert.Equal(CustomModuleState.Error, proxy.mModuleState);
            Assert.Equal((ResponseCode.Rejected, "15000"), Answer(Read(20, "float")));
        }

        [Fact]
        public void ReadSensor_InSimulatorMode_AnswersTheParameter_AndAnAddressWithoutOneIsRejected()
        {
            PLCProxy proxy = Start("PLCSim.DB300.20=23.5");

            Assert.Equal("23.5", Read(20, "float").Values["ReadSensor"]);
            Assert.Equal((ResponseCode.Rejected, "15009"), Answer(Read(24, "float")));
            Assert.Equal(CustomModuleState.Error, proxy.mModuleState);
        }

        [Fact]
        public void ReadSensor_InRealMode_DecodesTheDataBlocks_AndAPLCWithoutDataIsRejected()
        {
            File.WriteAllLines("127.0.0.1.plc", new[] { "DB300.20 41 BC 00 00", "DB300.24 41 42 43 44" });
            Start("PLC.SimMode=Real", "PLC.IPAddress=127.0.0.1");

            Assert.Equal("23.5", Read(20, "float").Values["ReadSensor"]);
            Assert.Equal("ABCD", Read(24, "string").Values["ReadSensor"]);
            Assert.Equal((ResponseCode.Rejected, "15009"), Answer(Read(20, "int")));

            File.Delete("127.0.0.1.plc");
            Start("PLC.SimMode=Real", "PLC.IPAddress=127.0.0.1");
            Assert.Equal((ResponseCode.Rejected, "15002"), Answer(Post("ConnectServer")));
        }

        private static PLCProxy Start(params string[] parameters)
        {
            Configure(parameters);
            var proxy = new PLCProxy("PLC", new BaseLightTower(),
                "TALTALOR.Peripheral.SIEMENS.PLC.PLCDriver,TALTALOR.Peripheral.SIEMENS",
                "TALTALOR.Peripheral.SIEMENS.PLC.PLCDriverSim,TALTALOR.Peripheral.SIEMENS");
            proxy.Initialize().WaitForCompletion();
            return proxy;
        }

        private static void Configure(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), "PLCProxyTests.txt");
            File.WriteAllLines(path + ".new", lines);
            File.Move(path + ".new", path, true);
            ConfigurationClientService.FilePath = path;
        }

        private static (ResponseCode, string) Answer(Response response)
        {
            return (response.Code, response.ErrorCode);
        }

        private static Response Post(string service, Dictionary<string, object> parameters = null)
        {
            var request = new Request("PLC", service, parameters ?? new Dictionary<string, object>());
            return ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostRequest(request);
        }

        private static Response Read(int startByteAdr, string datatype)
        {
            return Post("ReadSensor", new Dictionary<string, object>
            {
                { "DataType", new BiValue(132) }, { "Db", new BiValue(300) }, { "StartByteAdr", new BiValue(startByteAdr) },
                { "StrCount", new BiValue(4) }, { "datatype", new BiValue(datatype) }
            });
        }
    }
}
