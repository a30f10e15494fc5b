/*
 * Gives each device component one background thread that does all its work in turn. Initialize,
 * Shutdown and anything a subclass passes to EnqueueCommand become closures in a concurrent queue.
 * The thread empties that queue, then calls ServiceState, and repeats. Callers get an
 * ICommandProxy whose WaitForCompletion blocks until the thread has run that command. The thread
 * and the IsConnected variable are made only on the first Initialize, while SimMode is read again
 * on every Initialize before its command is queued.
 */
namespace TALTALOR.Common.BaseComponents
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;
    using Cimetrix.CimControlFramework.Common.Commands;
    using Cimetrix.CimControlFramework.Configuration;
    using Cimetrix.CimControlFramework.Data;
    using Cimetrix.Library;
    using TALTALOR.Common.Base;
    using TALTALOR.Common.Logging;

    /// <summary>
    /// A component with a thread of its own: it runs the queued commands, then ServiceState(), over
    /// and over.
    /// </summary>
    public class BaseComponent
    {
        /// <summary>
        /// Written from caller threads and read only by the component thread, so commands run one
        /// at a time in the order they were enqueued.
        /// </summary>
        private readonly ConcurrentQueue<Action> mCommands = new ConcurrentQueue<Action>();

        private Thread mThread;

        protected SimModeEnum mSimMode = SimModeEnum.Simulator;

        /// <summary>
        /// Event name such as "PLC.OperateCompleted" for a component named PLC, which subclasses
        /// trigger when an operation ends.
        /// </summary>
        protected readonly string mOperateCompleted;

        public BaseComponent(string name)
        {
            this.Name = name;
            this.mOperateCompleted = name + ".OperateCompleted";
        }

        public string Name { get; private set; }

        public TimeSpan NominalServicePeriod { get; set; }

        /// <summary>
        /// Set after each enqueue; Run itself never waits on it, so it only matters to a wait made
        /// inside a ServiceState override.
        /// </summary>
        public AutoResetEvent ThreadEvent { get; } = new AutoResetEvent(false);

        public DataVariable mIsConnected { get; private set; }

        public CustomModuleState mModuleState { get; protected set; }

        public ICommandProxy Initialize()
        {
            // Read before the thread check, so a later Initialize sees a changed mode; Simulator
            // applies when the parameter is missing.
            this.mSimMode = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue(this.Name + ".SimMode", SimModeEnum.Simulator);
            // Only the first call creates variables, registers services and starts the thread;
            // later calls just queue another PerformInitialize.
            if (this.mThread == null)
            {
                this.CreateVariables();
                this.RegisterNotificationServiceServices();
                // A background thread, so the process can exit while Run is still looping.
                this.mThread = new Thread(this.Run) { IsBackground = true, Name = this.Name };
                this.mThread.Start();
            }
            return this.EnqueueCommand(this.PerformInitialize, "Initialize");
        }

        public ICommandProxy Shutdown()
        {
            return this.EnqueueCommand(this.PerformShutdown, "Shutdown");
        }

        /// <summary>
        /// The closure turns the command's return value or its exception into the proxy's result,
        /// so WaitForCompletion does not hang on a command that throws; an exception becomes Failed
        /// with the exception message as its error code.
        /// </summary>
        protected ICommandProxy EnqueueCommand(SimpleCommandDelegate command, string name)
        {
            var proxy = new CommandProxy();
            this.mCommands.Enqueue(delegate()
            {
                Log.WriteIfEnabled(LogCategory.Trace, this.Name, "Command " + name);
                try
                {
                    proxy.Result.SetResult(command());
                }
                catch (Exception ex)
                {
                    Log.WriteExceptionCatch(this.Name, ex);
                    proxy.Result.SetResult(CommandResults.Failed(ex.Message));
                }
            });
            this.ThreadEvent.Set();
            return proxy;
        }

        protected void SetModuleState(CustomModuleState state)
        {
            this.mModuleState = state;
            Log.WriteIfEnabled(LogCategory.NotificationTrace, this.Name, "State " + state);
        }

        /// <summary>Succeeded only when Up.</summary>
        protected ICommandResult CheckState()
        {
            // Busy and Initializing fail as well, with error code "15000".
            return this.mModuleState == CustomModuleState.Up ? CommandResults.Succeeded : CommandResults.Failed(15000.ToString());
        }

        protected virtual void CreateVariables()
        {
            // Registered as "<Name>.IsConnected", for example "PLC.IsConnected"; mIsConnected is
            // set only here, so an override that skips this call leaves it null.
            this.mIsConnected = new DataVariable(this.Name, "IsConnected", DataType.BOOL, "Connected to the device");
            ServiceLocator<IDataClientService, DataClientService>.Service.RegisterVariables(new Variable[] { this.mIsConnected });
        }

        protected virtual void RegisterNotificationServiceServices()
        {
        }

        protected virtual ICommandResult PerformInitialize()
        {
            return CommandResults.Succeeded;
        }

        protected virtual ICommandResult PerformShutdown()
        {
            return CommandResults.Succeeded;
        }

        protected virtual void ServiceState()
        {
        }

        /// <summary>
        /// Never exits and does not pause between passes unless ServiceState does; commands queued
        /// during a ServiceState call run on the next pass.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                Action command;
                while (this.mCommands.TryDequeue(out command))
                {
                    // Each closure catches its own exceptions, so a failing command does not end
                    // the thread.
                    command();
                }
                this.ServiceState();
            }
        }

        private class CommandProxy : ICommandProxy
        {
            /// <summary>
            /// Completed once, by the component thread, when the command has run.
            /// </summary>
            public readonly TaskCompletionSource<ICommandResult> Result = new TaskCompletionSource<ICommandResult>();

            public ICommandResult WaitForCompletion()
            {
                // Blocks until the component thread sets the result; called on the component
                // thread itself, it would wait forever.
                return this.Result.Task.Result;
            }
        }
    }
}
