/*
 * Answers PLC reads without hardware. Connecting only sets a flag, and a read returns the
 * configuration value for its block and start address as it stands, ignoring the data type, byte
 * count and format requested.
 */
namespace TALTALOR.Peripheral.SIEMENS.PLC
{
    using Cimetrix.CimControlFramework.Configuration;
    using Cimetrix.Library;
    using S7.Net;
    using TALTALOR.Common.Base;
    using TALTALOR.Common.Equipment;

    /// <summary>The simulator: a read returns parameter PLCSim.DB&lt;db&gt;.&lt;startByteAdr&gt; as it stands.</summary>
    public class PLCDriverSim : PLCDriverInterface
    {
        private bool mConnected;

        public void ConnectServer()
        {
            this.mConnected = true;
        }

        public void DisConnectServer()
        {
            this.mConnected = false;
        }

        public string ReadSensor(DataType dataType, int db, int startByteAdr, int strCount, string datatype)
        {
            // For example, db 300 and startByteAdr 20 give the parameter "PLCSim.DB300.20".
            string name = string.Format("PLCSim.DB{0}.{1}", db, startByteAdr);
            string value = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<string>(name, null);
            // Both cases give code 15009; only the message tells them apart.
            if (!this.mConnected || value == null)
            {
                throw new DeviceException(15009, this.mConnected ? "No simulated value " + name : "Not connected");
            }
            return value;
        }
    }
}
