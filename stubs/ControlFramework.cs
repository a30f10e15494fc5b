// Stand-in for the control framework (namespaces Cimetrix.*), which is not served here. Written from
// the calls of PLCProxy and its base: only those members, doing their work inside this process.
// Configuration comes from a parameters file, data events go to standard output, and a posted
// request goes straight to the handler registered for it.
namespace Cimetrix.Library
{
    /// <summary>One TImpl per process, handed out as TService.</summary>
    public static class ServiceLocator<TService, TImpl> where TImpl : TService, new()
    {
        public static TService Service { get; } = new TImpl();
    }
}

namespace Cimetrix.Value
{
    /// <summary>One request parameter: an int for a number, a string for text.</summary>
    public class BiValue
    {
        public BiValue(object value)
        {
            this.Value = value;
        }

        public dynamic Value { get; private set; }
    }
}

namespace Cimetrix.CimControlFramework.Common.Commands
{
    public delegate ICommandResult SimpleCommandDelegate();

    public interface ICommandResult
    {
        bool Failed { get; }

        string ErrorCode { get; }
    }

    public interface ICommandProxy
    {
        ICommandResult WaitForCompletion();
    }

    public static class CommandResults
    {
        public static readonly ICommandResult Succeeded = new Result(false, string.Empty);

        public static ICommandResult Failed(string errorCode)
        {
            return new Result(true, errorCode);
        }

        private class Result : ICommandResult
        {
            public Result(bool failed, string errorCode)
            {
                this.Failed = failed;
                this.ErrorCode = errorCode;
            }

            public bool Failed { get; private set; }

            public string ErrorCode { get; private set; }

            public override string ToString()
            {
                return this.Failed ? "Failed " + this.ErrorCode : "Succeeded";
            }
        }
    }
}

namespace Cimetrix.CimControlFramework.Configuration
{
    using System;
    using System.Globalization;
    using System.IO;

    public interface IConfigurationClientService
    {
        T GetParameterValue<T>(string name, T defaultValue);
    }

    /// <summary>Reads Name=Value lines of the parameters file at every call.</summary>
    public class ConfigurationClientService : IConfigurationClientService
    {
        public static string FilePath = "Parameters.txt";

        public T GetParameterValue<T>(string name, T defaultValue)
        {
            string[] lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];
            foreach (string line in lines)
            {
                string[] pair = line.Split('=', 2);
                if (pair.Length == 2 && pair[0].Trim() == name)
                {
                    string text = pair[1].Trim();
                    return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            return defaultValue;
        }
    }
}

namespace Cimetrix.CimControlFramework.Data
{
    using System;
    using System.Globalization;
    using System.Linq;

    public enum DataType
    {
        BOOL,
        DOUBLE,
        STRING
    }

    public class Variable
    {
        public string Name { get; protected set; }

        public object Value { get; set; }
    }

    public class DataVariable : Variable
    {
        public DataVariable(string owner, string name, DataType type, string description)
        {
            this.Name = owner + "." + name;
            this.Value = type == DataType.BOOL ? false : type == DataType.DOUBLE ? (object)0.0 : null;
        }
    }

    public interface IDataClientService
    {
        void RegisterVariables(Variable[] variables);

        void SetVariable(Variable variable, object value);

        void TriggerEvent(string eventName, params Variable[] variables);
    }

    /// <summary>Publishes to standard output.</summary>
    public class DataClientService : IDataClientService
    {
        public void RegisterVariables(Variable[] variables)
        {
            Console.WriteLine("Variables registered: " + string.Join(", ", variables.Select(v => v.Name)));
        }

        public void SetVariable(Variable variable, object value)
        {
            variable.Value = value;
        }

        public void TriggerEvent(string eventName, params Variable[] variables)
        {
            Console.WriteLine(eventName + string.Concat(variables.Select(v => " " + v.Name + "=" + Convert.ToString(v.Value, CultureInfo.InvariantCulture))));
        }
    }
}

namespace Cimetrix.CimControlFramework.Notifications
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    public enum ResponseCode
    {
        Accepted,
        Rejected
    }

    public class Request
    {
        public Request(string provider, string service, Dictionary<string, object> parameters)
        {
            this.Provider = provider;
            this.Service = service;
            this.Parameters = parameters;
        }

        public string Provider { get; private set; }

        public string Service { get; private set; }

        public Dictionary<string, object> Parameters { get; private set; }

        internal Response Response { get; set; }
    }

    public class Response
    {
        public Response(Request request, ResponseCode code, string errorCode, Dictionary<string, string> values = null)
        {
            this.Request = request;
            this.Code = code;
            this.ErrorCode = errorCode;
            this.Values = values ?? new Dictionary<string, string>();
        }

        public Request Request { get; private set; }

        public ResponseCode Code { get; private set; }

        public string ErrorCode { get; private set; }

        public Dictionary<string, string> Values { get; private set; }
    }

    public class RequestPostedEventArgs : EventArgs
    {
        public RequestPostedEventArgs(Request request)
        {
            this.Request = request;
        }

        public Request Request { get; private set; }
    }

    public interface INotificationClientService
    {
        void RegisterService(string provider, string service, string parameters, string description, EventHandler<RequestPostedEventArgs> handler);

        void PostResponse(Response response);

        Response PostRequest(Request request);
    }

    public class NotificationClientService : INotificationClientService
    {
        private readonly ConcurrentDictionary<string, EventHandler<RequestPostedEventArgs>> mServices = new ConcurrentDictionary<string, EventHandler<RequestPostedEventArgs>>();

        public void RegisterService(string provider, string service, string parameters, string description, EventHandler<RequestPostedEventArgs> handler)
        {
            this.mServices[provider + "/" + service] = handler;
        }

        public void PostResponse(Response response)
        {
            response.Request.Response = response;
        }

        /// <summary>Calls the provider's handler; returns its response, or null when none came.</summary>
        public Response PostRequest(Request request)
        {
            try
            {
                this.mServices[request.Provider + "/" + request.Service](this, new RequestPostedEventArgs(request));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
            return request.Response;
        }
    }
}

namespace Cimetrix.CimControlFramework.FactoryAutomation
{
    using System.Collections.Generic;

    public static class RequestHelper
    {
        public static T GetParameter<T>(Dictionary<string, object> parameters, string name)
        {
            return (T)parameters[name];
        }
    }
}
