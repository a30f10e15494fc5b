/*
 * Declares what every PLC driver offers (connect, disconnect, and reading a sensor value as text)
 * and a light tower whose warning, once set, stays set and is logged.
 */
namespace TALTALOR.Common.Equipment
{
    using TALTALOR.Common.Logging;

    public interface PLCDriverInterface
    {
        void ConnectServer();

        void DisConnectServer();

        string ReadSensor(S7.Net.DataType dataType, int db, int startByteAdr, int strCount, string datatype);
    }

    public class BaseLightTower
    {
        public bool IsWarning { get; private set; }

        public void SetLightTowerWarning()
        {
            this.IsWarning = true;
            Log.WriteIfEnabled(LogCategory.NotificationTrace, "LightTower", "Warning");
        }
    }
}
