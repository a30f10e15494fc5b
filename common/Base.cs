/*
 * Shared basics for the device components: whether a module drives real hardware or a simulator,
 * the states a module moves through, an exception that carries a numeric device error code beside
 * its message, and a helper that builds an object by reflection from a type name given as text.
 */
namespace TALTALOR.Common.Base
{
    using System;

    public enum SimModeEnum
    {
        Real,
        Simulator
    }

    public enum CustomModuleState
    {
        None,
        Initializing,
        Up,
        Busy,
        Error
    }

    public class DeviceException : Exception
    {
        public int mExceptionCode;

        public string mMessage;

        public DeviceException(int exceptionCode, string message)
            : base(message)
        {
            this.mExceptionCode = exceptionCode;
            this.mMessage = message;
        }
    }

    public static class ObjCreator
    {
        /// <summary>Creates an object from "Namespace.Type,Assembly"; throws when the type is not found.</summary>
        public static object CreateObject(string className)
        {
            return Activator.CreateInstance(Type.GetType(className, true));
        }
    }
}
