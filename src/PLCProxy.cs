/*
 * Wraps a PLC driver as a framework component that offers connect, disconnect and single-read
 * services and polls a fixed set of sensor values on a timer. Requests from the notification
 * service reach the private (object, args) handlers. Each handler queues the matching Perform
 * method as a command, blocks until it finishes, then posts an Accepted or Rejected response. The
 * Perform methods and the polling loop reach the hardware only through the PLCDriver property,
 * which builds the driver by class name on first use and rebuilds it when the simulation mode
 * changes. Module state moves through Initializing, Busy, Up, Error and None, and polling in
 * ServiceState runs only while the state is Up.
 */
namespace TALTALOR.PeripheralProxy
{
    #region

    using System;
    using System.Collections.Generic;
    using Cimetrix.CimControlFramework.Common.Commands;
    using Cimetrix.CimControlFramework.Configuration;
    using Cimetrix.CimControlFramework.Data;
    using Cimetrix.CimControlFramework.FactoryAutomation;
    using Cimetrix.CimControlFramework.Notifications;
    using Cimetrix.Library;
    using TALTALOR.Common.Base;
    using TALTALOR.Common.BaseComponents;
    using TALTALOR.Common.Equipment;
    using TALTALOR.Common.Logging;
    using Cimetrix.Value;

    #endregion

    public partial class PLCProxy : BaseComponent
    {
        /// <summary>
        /// Light tower passed in by the constructor; ReadParamAuto calls its warning method when
        /// the controlled air shower temperature drifts too far from the configured set value.
        /// </summary>
        public BaseLightTower mlightTower;

        /// <summary>
        /// Holds the string result of the last on-demand ReadSensor request; the request handler
        /// reads it back after the command completes to build the response.
        /// </summary>
        public DataVariable mReadValue { get; private set; }

        /// <summary>
        /// This and the following DataVariables hold the values ReadParamAuto polls every cycle;
        /// CreateVariables creates and registers them before any read can assign them.
        /// </summary>
        public DataVariable mTemperatureOfAirShowerFab { get; private set; }

        public DataVariable mTemperatureOfAirShowerCtrl { get; private set; }

        public DataVariable mTemperatureOfWaterFab { get; private set; }

        public DataVariable mTemperatureOfWaterAirShowerIn { get; private set; }

        public DataVariable mTemperatureOfWaterAirShowerOut { get; private set; }

        public DataVariable mPressureOfWaterFab { get; private set; }

        public DataVariable mFlowOfWaterFab { get; private set; }
        /// <summary>
        /// Assembly-qualified driver class name used when the simulation mode is Real.
        /// </summary>
        private string mClassRealName { get; set; }

        /// <summary>
        /// Driver class name used when the simulation mode is Simulator.
        /// </summary>
        private string mClassSimName { get; set; }

        /// <summary>
        /// creae new plc driver, true for yes, default true
        /// </summary>
        private bool mCreateNewDriverObject { get; set; }

        /// <summary>
        /// Cached driver instance; read it only through the PLCDriver property so that it is
        /// created and replaced when needed.
        /// </summary>
        PLCDriverInterface mPLCDriver;

        /// <summary>
        /// Simulation mode the cached driver was built for, compared against the current mode on
        /// every PLCDriver access.
        /// </summary>
        private SimModeEnum mPLCSimMode = SimModeEnum.Simulator;

        /// <summary>
        /// Every access re-checks the simulation mode, so a mode change takes effect at the next
        /// driver call and not at a set moment.
        /// </summary>
        public PLCDriverInterface PLCDriver  
        {
            get
            {
                //target sim changed, then reTree
                if (mPLCSimMode != mSimMode)
                {
                    // For example, a change from Simulator to Real sets this flag, so the driver
                    // is rebuilt from mClassRealName below.
                    mCreateNewDriverObject = true;
                }
                mPLCSimMode = mSimMode;
                try
                {
                    // Used only when the mode is neither Real nor Simulator; the two branches
                    // below replace it otherwise.
                    string plcDriverClassName = "TALTALOR.Peripheral.SIEMENS.PLC.PLCDriver,TALTALOR.Peripheral.SIEMENS";//default real
                    if(mPLCSimMode == SimModeEnum.Real)
                    {
                        plcDriverClassName = this.mClassRealName;
                    }
                    else if(mPLCSimMode == SimModeEnum.Simulator)
                    {
                        plcDriverClassName = this.mClassSimName;
                    }
                    if (mCreateNewDriverObject)
                    {
                        // The flag is cleared only after the object is created and cast. If
                        // creation throws, the flag stays set and the next access tries again.
                        mPLCDriver = (PLCDriverInterface)ObjCreator.CreateObject(plcDriverClassName);
                        mCreateNewDriverObject = false;
                    }
                    else if(mPLCDriver == null)
                    {
                        // Covers a null cache while the flag is clear, so a driver is always
                        // attempted before use.
                        mPLCDriver = (PLCDriverInterface)ObjCreator.CreateObject(plcDriverClassName);
                    }
                }
                catch(Exception ex)
                {
                    Log.WriteIfEnabled(LogCategory.Error, this.Name, "Create PLC object failed,"+ex.Message);
                    // Callers don't check for null; they use the result at once, so the
                    // NullReferenceException lands in their own catch blocks and becomes a failed
                    // command.
                    return null;
                }
                return mPLCDriver;
            }
        }

        /// <summary>
        /// Reads the three temperature limits from configuration, falling back to 23, 1 and 2. It
        /// also sets the flag so the first PLCDriver access creates a driver.
        /// </summary>
        public PLCProxy(string name, BaseLightTower lighttower, string classRealName, string classSimName)
            : base(name)
        {
            this.mSetValue = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.TempSensor.SetValue", 23);
            this.mWarningWindow = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.TempSensor.Warning", 1);
            this.mErrorWindow = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.TempSensor.Error", 2);
            this.mlightTower = lighttower;
            // Sets the poll interval: ServiceState waits this long between ReadParamAuto cycles,
            // unless ThreadEvent is signalled first.
            this.NominalServicePeriod = TimeSpan.FromMilliseconds(2000);
            this.mClassSimName = classSimName;
            this.mClassRealName = classRealName;
            this.mCreateNewDriverObject = true;
        }

        /// <summary>
        /// Handler for the ConnectServer notification service. It runs the connect command
        /// synchronously and answers the request with its outcome.
        /// </summary>
        private void ConnectServer(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "ConnectServer--->>>");
            Response response = null;
            var cmd = this.ConnectServer();
            // Blocks the handler until the queued PerformConnectServer has run, so the response
            // reflects the real result.
            var retVal = cmd.WaitForCompletion();
            if(retVal.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, this.Name, "ConnectServer Failed,error code:{0}--->>>", retVal.ErrorCode);
                // The command's error code (for example "15002" from PerformConnectServer) is
                // passed to the requester in the rejection.
                response = new Response(e.Request, ResponseCode.Rejected, retVal.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }
            response = new Response(e.Request, ResponseCode.Accepted, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "ConnectServer---<<<");
        }

        /// <summary>
        /// Handler for the disconnect service; it follows the same queue, wait and respond pattern
        /// as the connect handler.
        /// </summary>
        private void DisConnectServer(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "DisConnectServer --->>>");
            Response response = null;
            var cmd = this.DisConnectServer();
            var retVal = cmd.WaitForCompletion();
            if(retVal.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, this.Name, "DisConnectServer Failed,error code:{0}---<<<", retVal.ErrorCode);
                response = new Response(e.Request, ResponseCode.Rejected, retVal.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                return;
            }
            response = new Response(e.Request, ResponseCode.Accepted, string.Empty);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "DisConnectServer ---<<<");
        }

        /// <summary>
        /// Handler for a single read. It takes the PLC area, DB number, start byte, count and a
        /// type-name string from the request parameters, then returns the read string in the
        /// response.
        /// </summary>
        private void ReadSensor(object sender, RequestPostedEventArgs e)    
        {
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "ReadSensor --->>>");
            Response response = null;
            Dictionary<string, string> var_list = new Dictionary<string, string>();
            try
            {
                // Two separate parameters are read here: "DataType" is cast to the S7.Net memory
                // area enum, and the lower-case "datatype" is passed through as a string.
                S7.Net.DataType dataType = (S7.Net.DataType)RequestHelper.GetParameter<BiValue>(e.Request.Parameters, "DataType").Value;
                int db = RequestHelper.GetParameter<BiValue>(e.Request.Parameters, "Db").Value;
                int startByteAdr = RequestHelper.GetParameter<BiValue>(e.Request.Parameters, "StartByteAdr").Value;
                int strCount = RequestHelper.GetParameter<BiValue>(e.Request.Parameters, "StrCount").Value;
                string datatype = RequestHelper.GetParameter<BiValue>(e.Request.Parameters, "datatype").Value.ToString();
                var cmd = this.ReadSensor(dataType, db, startByteAdr, strCount, datatype);
                var retVal = cmd.WaitForCompletion();
                if(retVal.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Error, this.Name, "ReadSensor Failed,error code{0}---<<<", retVal.ErrorCode);
                    response = new Response(e.Request, ResponseCode.Rejected, retVal.ErrorCode);
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    return;
                }
                // The value comes from mReadValue, which PerformReadSensor set during the command
                // that was just awaited.
                var_list.Add("ReadSensor", this.mReadValue.Value.ToString());
                response = new Response(e.Request, ResponseCode.Accepted, string.Empty, var_list);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            }
            catch(DeviceException ex)
            {
                // Only DeviceException is caught here; any other exception, such as a missing
                // request parameter, leaves this handler.
                Log.WriteExceptionCatch(this.Name, ex);
            }
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "ReadSensor ---<<<");
        }

        /// <summary>
        /// Public entry point that queues the connect work on the component's command queue and
        /// returns a proxy the caller can wait on.
        /// </summary>
        public ICommandProxy ConnectServer()
        {
            return this.EnqueueCommand(new SimpleCommandDelegate(this.PerformConnectServer), "ConnectServer");
        }

        public ICommandProxy DisConnectServer()
        {
            return this.EnqueueCommand(new SimpleCommandDelegate(this.PerformDisConnectServer), "DISConnectServer");
        }

        /// <summary>
        /// Captures the read arguments in a closure so they reach PerformReadSensor when the queued
        /// command runs.
        /// </summary>
        public ICommandProxy ReadSensor(S7.Net.DataType DataType, int db, int startByteAdr, int strCount, string datatype)
        {
            return this.EnqueueCommand(delegate()
            {
                return this.PerformReadSensor(DataType, db, startByteAdr, strCount, datatype);
            }, "ReadDouble");
        }

        /// <summary>
        /// Connects the driver and marks the module Up. Any failure sets the Error state and
        /// returns failure code "15002".
        /// </summary>
        protected ICommandResult PerformConnectServer()
        {
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "PerformConnectServer--->>>");
            try
            {   
                // When already connected, the only way through is during Initializing, which
                // disconnects first and then reconnects. In any other state this returns success
                // at once and leaves the state unchanged.
                if ((bool)this.mIsConnected.Value)
                {
                    if(mModuleState == CustomModuleState.Initializing )
                    {
                        PLCDriver.DisConnectServer();
                    }
                    else
                    {
                        return CommandResults.Succeeded;
                    }
                } 
                
                PLCDriver.ConnectServer();
                // The connection flag is set only after ConnectServer returns without throwing.
                ServiceLocator<IDataClientService, DataClientService>.Service.SetVariable(this.mIsConnected, true);
                ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(mOperateCompleted);
                base.SetModuleState(CustomModuleState.Up);
            }
            catch(DeviceException ex1)
            {
                Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformConnectServer Failed,error:{0} ---<<<", ex1.Message);
                base.SetModuleState(CustomModuleState.Error);
                return CommandResults.Failed(15002.ToString());
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformConnectServer Failed,error:{0} ---<<<", ex.Message);
                base.SetModuleState(CustomModuleState.Error);
                return CommandResults.Failed(15002.ToString());
            }
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "PerformConnectServer ---<<<");
            return CommandResults.Succeeded;
        }

        /// <summary>
        /// Runs one read on the command queue, moving the state to Busy and back to Up. Any
        /// exception sets Error and returns "15009".
        /// </summary>
        protected ICommandResult PerformReadSensor(S7.Net.DataType DataType, int db, int startByteAdr, int strCount, string datatype)
        {
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "PerformReadSensor --->>>");
            try
            {
                // If the base state check fails, its result is returned unchanged, so the state is
                // never set to Busy.
                ICommandResult checkResult = this.CheckState();
                if (checkResult.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformReadSensor Failed,error{0}---<<<", checkResult);
                    return checkResult;
                }
                SetModuleState(CustomModuleState.Busy);
                using (new LogEntryExit())
                {
                    string result = PLCDriver.ReadSensor(DataType, db, startByteAdr, strCount, datatype);
                    // Stores the raw driver string before the event fires, so listeners and the
                    // request handler see the new value.
                    this.mReadValue.Value = result;
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(mOperateCompleted, new Variable[] { mReadValue });
                }
                base.SetModuleState(CustomModuleState.Up);
            }
            catch (DeviceException ex1)
            {
                Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformReadSensor Failed,error:{0}---<<<", ex1.Message);
                base.SetModuleState(CustomModuleState.Error);
                return CommandResults.Failed(15009.ToString());
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformReadSensor Failed,error:{0} ---<<<", ex.Message);
                base.SetModuleState(CustomModuleState.Error);
                return CommandResults.Failed(15009.ToString());
            }
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "PerformReadSensor ---<<<");
            return CommandResults.Succeeded;
        }
        /// <summary>
        /// Creates the eight data variables with empty starting values (null for the string, 0.0
        /// for the doubles) and registers them in a single call before the base class adds its own.
        /// </summary>
        protected override void CreateVariables()
        {
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "CreateVariables --->>>");
            mReadValue = new DataVariable(this.Name, "ReadString", DataType.STRING, "ReadString Result");
            mReadValue.Value = null;

            mTemperatureOfAirShowerFab = new DataVariable(this.Name, "TemperatureOfAirShowerFab", DataType.DOUBLE, "mTemperatureOfAirShowerFab Result");
            mTemperatureOfAirShowerFab.Value = default(double);

            mTemperatureOfAirShowerCtrl = new DataVariable(this.Name, "TemperatureOfAirShowerCtrl", DataType.DOUBLE, "mTemperatureOfAirShowerCtrl Result");
            mTemperatureOfAirShowerCtrl.Value = default(double);

            mTemperatureOfWaterFab = new DataVariable(this.Name, "TemperatureOfWaterFab", DataType.DOUBLE, "mTemperatureOfWaterFab Result");
            mTemperatureOfWaterFab.Value = default(double);

            mTemperatureOfWaterAirShowerIn = new DataVariable(this.Name, "TemperatureOfWaterAirShowerIn", DataType.DOUBLE, "mTemperatureOfWaterAirShowerIn Result");
            mTemperatureOfWaterAirShowerIn.Value = default(double);

            mTemperatureOfWaterAirShowerOut = new DataVariable(this.Name, "TemperatureOfWaterAirShowerOut", DataType.DOUBLE, "mTemperatureOfWaterAirShowerOut Result");
            mTemperatureOfWaterAirShowerOut.Value = default(double);

            mPressureOfWaterFab = new DataVariable(this.Name, "PressureOfWaterFab", DataType.DOUBLE, "mPressureOfWaterFab Result");
            mPressureOfWaterFab.Value = default(double);

            mFlowOfWaterFab = new DataVariable(this.Name, "FlowOfWaterFab", DataType.DOUBLE, "mFlowOfWaterFab Result");
            mFlowOfWaterFab.Value = default(double);

            // The same variable objects are later passed to TriggerEvent, so they must be the
            // registered instances.
            ServiceLocator<IDataClientService, DataClientService>.Service.RegisterVariables(new Variable[] {
                mReadValue,
                mTemperatureOfAirShowerFab,
                mTemperatureOfAirShowerCtrl,
                mTemperatureOfWaterFab,
                mTemperatureOfWaterAirShowerIn,
                mTemperatureOfWaterAirShowerOut,
                mPressureOfWaterFab,
                mFlowOfWaterFab
            });
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "CreateVariables ---<<<");
            base.CreateVariables();
        }
        /// <summary>
        /// Connects the notification service names to the private handlers above; requests must use
        /// these exact service names to reach them.
        /// </summary>
        protected override void RegisterNotificationServiceServices()
        {
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "RegisterNotificationServiceServices--->>>");
            using (new LogEntryExit())
            {
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(this.Name, "ConnectServer", "none", "ConnectServer", new EventHandler<RequestPostedEventArgs>(this.ConnectServer));
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(this.Name, "DisConnectSerVer", "none", "DisConnectServer", new EventHandler<RequestPostedEventArgs>(this.DisConnectServer));
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(this.Name, "ReadSensor", "none", "ReadSensor", new EventHandler<RequestPostedEventArgs>(this.ReadSensor));
                base.RegisterNotificationServiceServices();
            }
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "RegisterNotificationServiceServices---<<<");
        }

        /// <summary>
        /// While Busy this does nothing and reports success. Otherwise it sets Initializing, which
        /// makes PerformConnectServer drop and re-open an existing connection, then runs the base
        /// initialization and sets Up.
        /// </summary>
        protected override ICommandResult PerformInitialize()
        {
            if (!mModuleState.Equals(CustomModuleState.Busy))
            {
                base.SetModuleState(CustomModuleState.Initializing);
                try
                {
                    ICommandResult connectResult = this.PerformConnectServer();
                    if (connectResult.Failed)
                    {
                        // Returns before base.PerformInitialize, so base initialization never runs
                        // without a connection; PerformConnectServer has already set the Error
                        // state.
                        return connectResult;
                    }
                    base.PerformInitialize();
                }
                catch (DeviceException ex1)
                {
                    Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformInitialize Failed, Exception:{0} ---<<<", ex1.Message);
                    base.SetModuleState(CustomModuleState.Error);
                    return CommandResults.Failed(ex1.mExceptionCode.ToString());
                }
                catch (Exception ex)
                {
                    Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformInitialize Failed, Exception:{0} ---<<<", ex.Message);
                    // Unlike the DeviceException branch, this one leaves the module state as it is
                    // (still Initializing).
                    return CommandResults.Failed(15001.ToString());
                }
                base.SetModuleState(CustomModuleState.Up);
            }
            return CommandResults.Succeeded;
        }
        /// <summary>
        /// Disconnects and runs the base shutdown. A module already in None returns success without
        /// touching the driver.
        /// </summary>
        protected override ICommandResult PerformShutdown()
        {
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "PerformShutdown --->>>");
            ICommandResult commandResult = null;
            if (this.mModuleState.Equals(CustomModuleState.None))
            {
                return CommandResults.Succeeded;
            }
            try
            {
                PerformDisConnectServer();
                commandResult = base.PerformShutdown();
                // The state is set to None before the base result is checked, so a failed base
                // shutdown still leaves the module in None.
                mModuleState = CustomModuleState.None;
                if (commandResult.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformShutdown Failed, Exception:{0} ---<<<", commandResult.ErrorCode);
                    return commandResult;
                }
            }
            catch (DeviceException e)
            {
                Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformShutdown Failed, Exception:{0} ---<<<", e.mMessage);
                return CommandResults.Failed(e.mExceptionCode.ToString());
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, this.Name, "PerformShutdown Failed, Exception:{0} ---<<<", ex.Message);
                return CommandResults.Failed(15003.ToString());
            }
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "PerformShutdown ---<<<");
            return commandResult;
        }

        /// <summary>
        /// One pass of the service loop: poll if Up, wait one period, then hand over to the base.
        /// </summary>
        protected override void ServiceState()
        {
            if(mModuleState == CustomModuleState.Up )
            {
                try
                {
                    // Read errors are logged and swallowed, so one bad cycle does not stop the
                    // loop. The next cycle tries again after the wait.
                    ReadParamAuto();
                }
                catch (Exception ex)
                {
                    Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "ServiceState error = " + ex.Message + " ---<<<");
           
                }

            }
            // With the constructor's 2000 ms period, polling runs about every two seconds unless
            // ThreadEvent is signalled first.
            this.ThreadEvent.WaitOne(this.NominalServicePeriod, false);
            base.ServiceState();
        }
        /// <summary>
        /// These starting values are replaced in the constructor by the configured values, which
        /// use the same numbers as defaults.
        /// </summary>
        double mSetValue = 23;
        double mWarningWindow = 1;
        double mErrorWindow = 2;
        /// <summary>
        /// Reads seven 4-byte values from data block 300 at offsets 16 to 40, checks the controlled
        /// temperature against the set value, then publishes all seven in one event.
        /// </summary>
        private void ReadParamAuto()
        {
            // Byte count per value; the offsets below step by 4, matching the count passed with
            // "float" for each read.
            int count = 4;
            mTemperatureOfAirShowerFab.Value = ReadPLCParam(16, count); /* Air Shower Fab */
            mTemperatureOfAirShowerCtrl.Value = ReadPLCParam(20, count);  /* Air Shower Set Temperature */
            // The set value is re-read from configuration every cycle, while the warning window
            // keeps the value read in the constructor.
            mSetValue = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.TempSensor.SetValue", 23);
            // Example: with set value 23 and window 1, a reading of 24.5 differs by 1.5 and raises
            // the warning; 23.8 differs by 0.8 and does not. A failed parse gives -1, a difference
            // of 24, which also warns.
            if(Math.Abs((double)mTemperatureOfAirShowerCtrl.Value - mSetValue) > mWarningWindow)
            {
                Log.WriteIfEnabled(LogCategory.NotificationTrace, 
                    this.Name, 
                    string.Format("Now temperature {0}, set Value {1}, warning window {2}, Set Warning",
                    mTemperatureOfAirShowerCtrl.Value,
                    mSetValue,
                    mWarningWindow));
            mlightTower.SetLightTowerWarning();
            }

            // These reads come after the warning check, so an exception in the first two reads
            // skips them and the event for that cycle.
            mTemperatureOfWaterFab.Value = ReadPLCParam(24, count);
            mTemperatureOfWaterAirShowerIn.Value = ReadPLCParam(28, count);
            mTemperatureOfWaterAirShowerOut.Value = ReadPLCParam(32, count);
            mPressureOfWaterFab.Value = ReadPLCParam(36, count);
            mFlowOfWaterFab.Value = ReadPLCParam(40, count);

            //注册变量更新
            ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(mOperateCompleted, 
                new Variable[]{ 
                    mTemperatureOfAirShowerFab,  mTemperatureOfAirShowerCtrl,
                    mTemperatureOfWaterFab, mTemperatureOfWaterAirShowerIn,
                    mTemperatureOfWaterAirShowerOut, mPressureOfWaterFab, mFlowOfWaterFab
                });
        }

        /// <summary>
        /// Reads one float from DB 300 through the driver as a string and converts it to double. An
        /// unparsable result comes back as -1.
        /// </summary>
        private double ReadPLCParam(int startByteAdr, int strCount)
        {
            string result = PLCDriver.ReadSensor(S7.Net.DataType.DataBlock, 300, startByteAdr, strCount, "float");
            // Logs the raw driver string before parsing, so a -1 in the data variables can be
            // matched to the original text.
            Log.WriteIfEnabled(LogCategory.Trace, this.Name, string.Format("startByteAdr = {0}, strCount = {1}, vResultValue = {2}", startByteAdr, strCount, result));
            double ret;
            // TryParse always sets its out argument, so a null or unparsable result is turned back
            // into -1 here instead of coming back as 0.
            return double.TryParse(result, out ret) ? ret : -1;
        }

        
    }
}
