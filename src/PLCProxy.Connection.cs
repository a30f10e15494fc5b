/*
 * Disconnect handling for the PLC proxy: it closes the driver, clears the published IsConnected
 * variable and raises the component's OperateCompleted event, in that order. Any exception along
 * the way is logged, puts the module in Error and fails with code 15004; on success this method
 * leaves the module state as it was.
 */
namespace TALTALOR.PeripheralProxy
{
    #region

    using System;
    using Cimetrix.CimControlFramework.Common.Commands;
    using Cimetrix.CimControlFramework.Data;
    using Cimetrix.Library;
    using TALTALOR.Common.Base;
    using TALTALOR.Common.Logging;

    #endregion

    public partial class PLCProxy
    {
        protected ICommandResult PerformDisConnectServer()
        {
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "PerformDisConnectServer--->>>");
            try
            {
                PLCDriver.DisConnectServer();
                // Cleared only after the driver has closed, so a failing close leaves IsConnected
                // unchanged.
                ServiceLocator<IDataClientService, DataClientService>.Service.SetVariable(this.mIsConnected, false);
                ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(mOperateCompleted);
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformDisConnectServer Failed,error:{0} ---<<<", ex.Message);
                base.SetModuleState(CustomModuleState.Error);
                return CommandResults.Failed(15004.ToString());
            }
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "PerformDisConnectServer ---<<<");
            return CommandResults.Succeeded;
        }
    }
}
