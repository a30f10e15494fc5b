/*
 * Talks to an S7-1200 through S7.Net. ConnectServer builds a new Plc from configuration and opens
 * it, and ReadSensor reads raw bytes and formats them as text. PlcExceptions from the library are
 * rethrown as DeviceException, with code 15002 for connecting and 15009 for reading.
 */
namespace TALTALOR.Peripheral.SIEMENS.PLC
{
    using System.Buffers.Binary;
    using System.Globalization;
    using System.Text;
    using Cimetrix.CimControlFramework.Configuration;
    using Cimetrix.Library;
    using S7.Net;
    using TALTALOR.Common.Base;
    using TALTALOR.Common.Equipment;

    /// <summary>The real driver: S7.Net's Plc at the parameters PLC.IPAddress, PLC.Rack and PLC.Slot.</summary>
    public class PLCDriver : PLCDriverInterface
    {
        /// <summary>
        /// Replaced on each ConnectServer and null until the first one.
        /// </summary>
        private Plc mPlc;

        public void ConnectServer()
        {
            IConfigurationClientService configuration = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service;
            // Rack 0 and slot 1 apply when those parameters are absent; a missing IP address is
            // passed on as null.
            this.mPlc = new Plc(
                CpuType.S71200,
                configuration.GetParameterValue<string>("PLC.IPAddress", null),
                configuration.GetParameterValue<short>("PLC.Rack", 0),
                configuration.GetParameterValue<short>("PLC.Slot", 1));
            try
            {
                // Only PlcException is mapped; any other exception from Open passes through
                // unchanged.
                this.mPlc.Open();
            }
            catch (PlcException ex)
            {
                throw new DeviceException(15002, ex.Message);
            }
        }

        public void DisConnectServer()
        {
            this.mPlc?.Close();
        }

        /// <summary>Reads strCount bytes and turns them into text: "float" (S7 REAL) or "string" (ASCII).</summary>
        public string ReadSensor(DataType dataType, int db, int startByteAdr, int strCount, string datatype)
        {
            byte[] bytes;
            try
            {
                bytes = this.mPlc.ReadBytes(dataType, db, startByteAdr, strCount);
            }
            catch (PlcException ex)
            {
                throw new DeviceException(15009, ex.Message);
            }
            switch (datatype)
            {
                case "float":
                    // An S7 REAL is an IEEE 754 single stored big-endian, so bytes 41 BC 00 00
                    // give "23.5"; only the first four bytes are used, fewer than four throw, and
                    // the invariant culture keeps "." as the decimal point.
                    return BinaryPrimitives.ReadSingleBigEndian(bytes).ToString(CultureInfo.InvariantCulture);
                case "string":
                    // One character per byte, so 41 42 43 44 gives "ABCD".
                    return Encoding.ASCII.GetString(bytes);
                default:
                    // Any other value, including a case difference such as "Float", is a read
                    // error with the same code 15009.
                    throw new DeviceException(15009, "Unknown datatype " + datatype);
            }
        }
    }
}
