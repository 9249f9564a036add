// Stands in for Crestron's SDK (Crestron.RAD.Common and its namespaces): the driver's base types,
// written from the driver's own calls.
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common
{
    public class OperationResult : IOperationResult
    {
        public OperationResult(OperationResultCode code) { Code = code; }

        public OperationResultCode Code { get; private set; }
    }

    /// <summary>
    /// The processor's local data store, kept in memory for the life of the process, so that it
    /// outlives any one driver object.
    /// </summary>
    public class CrestronDataStoreWrapper
    {
        private static readonly Dictionary<string, object> Store = new Dictionary<string, object>();

        internal static void SetLocalValue(string key, object value)
        {
            lock (Store)
                Store[key] = value;
        }

        /// <summary>
        /// Gives null when nothing of that type is stored under the key.
        /// </summary>
        public void GetLocalValue(string key, Type type, out object value)
        {
            lock (Store)
                value = Store.TryGetValue(key, out value) && type.IsInstanceOfType(value) ? value : null;
        }
    }
}

namespace Crestron.RAD.Common.Enums
{
    public enum OperationResultCode { Success, Error }

    public enum DevicePropertyType { String, Boolean }
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface IOperationResult
    {
        OperationResultCode Code { get; }
    }

    public interface ITcp
    {
        void Initialize(IPAddress ipAddress, int port);
        int Port { get; }
    }

    public interface ISerial { }
}

namespace Crestron.RAD.Common.Interfaces.ExtensionDevice
{
    public class PropertyDefinition
    {
        public PropertyDefinition(string key, string label, DevicePropertyType type) { Key = key; }

        public string Key { get; private set; }
    }

    public class PropertyValue<T>
    {
        public T Value { get; set; }
    }
}

namespace Crestron.RAD.Common.Attributes.Programming
{
    /// <summary>
    /// Marks a driver event that the host offers to its programmer under this label.
    /// </summary>
    [AttributeUsage(AttributeTargets.Event)]
    public sealed class ProgrammableEventAttribute : Attribute
    {
        public ProgrammableEventAttribute(string label) { Label = label; }

        public string Label { get; private set; }
    }
}

namespace Crestron.RAD.Common.ExtensionMethods
{
    /// <summary>
    /// The driver imports this namespace and uses nothing from it; a namespace needs a type to exist.
    /// </summary>
    internal static class NamespaceHolder { }
}

namespace Crestron.RAD.Common.Transports
{
    public interface ISerialTransport { }

    public class HttpTransport : ISerialTransport
    {
        public int Port { get; private set; }

        public void Initialize(IPAddress ipAddress, int port) { Port = port; }
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    public class ValidatedRxData { }

    /// <summary>
    /// The host hands the installer's settings to the protocol through SetUserAttribute; the base
    /// forms ignore them.
    /// </summary>
    public abstract class ABaseDriverProtocol
    {
        protected ABaseDriverProtocol(ISerialTransport transport, byte id) { }

        public virtual void Initialize(object driverData) { }

        public virtual void SetUserAttribute(string attributeId, string attributeValue) { }
        public virtual void SetUserAttribute(string attributeId, bool attributeValue) { }
        public virtual void SetUserAttribute(string attributeId, ushort attributeValue) { }

        protected abstract void ConnectionChangedEvent(bool connection);
        protected abstract void ChooseDeconstructMethod(ValidatedRxData validatedData);
    }
}
