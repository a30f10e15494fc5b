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
