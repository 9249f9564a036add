// Stands in for Crestron's SDK (Crestron.RAD.DeviceTypes.ExtensionDevice): the host's side of an
// extension-device driver, kept plainly in memory.
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.RAD.Common;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    public abstract class AExtensionDevice
    {
        /// <summary>
        /// Settings outlive the driver object, as the processor keeps them across a restart.
        /// </summary>
        private static readonly Dictionary<string, object> Settings = new Dictionary<string, object>();
        private readonly Dictionary<string, Func<object>> _properties = new Dictionary<string, Func<object>>();
        private readonly Dictionary<string, object> _committed = new Dictionary<string, object>();

        /// <summary>Raised by Commit for each property whose value the host has not yet shown.</summary>
        public event Action<string, object> PropertyCommitted;
        public event EventHandler UiDefinitionChanged;

        public byte Id { get; protected set; }
        public bool Connected { get; protected set; }
        public object DriverData { get; protected set; }
        public ISerialTransport ConnectionTransport { get; protected set; }
        public ABaseDriverProtocol DeviceProtocol { get; protected set; }

        public int Port
        {
            get
            {
                HttpTransport transport = ConnectionTransport as HttpTransport;
                return transport == null ? 0 : transport.Port;
            }
        }

        public virtual string DefaultUsername { get { return string.Empty; } }
        public virtual string DefaultPassword { get { return string.Empty; } }
        public virtual string PasswordKey { get; set; }

        public virtual void OverridePassword(string password) { }

        /// <summary>
        /// Stores the password in the data store under PasswordKey; false when there is no key.
        /// </summary>
        public virtual bool StorePassword(string password)
        {
            if (string.IsNullOrEmpty(PasswordKey))
                return false;
            CrestronDataStoreWrapper.SetLocalValue(PasswordKey, password);
            return true;
        }

        /// <summary>
        /// The UI definition is the file UiDefinition.xml in the driver's UI folder.
        /// </summary>
        protected virtual string GetUiDefinition(string uiFolderPath)
        {
            return File.ReadAllText(Path.Combine(uiFolderPath, "UiDefinition.xml"));
        }

        public virtual void Connect() { }
        public virtual void Disconnect() { }
        public virtual void Dispose() { }

        protected abstract IOperationResult DoCommand(string command, string[] parameters);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value);

        protected PropertyValue<T> CreateProperty<T>(PropertyDefinition definition)
        {
            var property = new PropertyValue<T>();
            lock (_properties)
                _properties[definition.Key] = () => property.Value;
            return property;
        }

        /// <summary>
        /// Hands the current property values to the host.
        /// </summary>
        protected void Commit()
        {
            var changed = new List<KeyValuePair<string, object>>();
            lock (_properties)
            {
                foreach (KeyValuePair<string, Func<object>> property in _properties)
                {
                    object value = property.Value();
                    object shown;
                    if (_committed.TryGetValue(property.Key, out shown) && Equals(shown, value))
                        continue;
                    _committed[property.Key] = value;
                    changed.Add(new KeyValuePair<string, object>(property.Key, value));
                }
            }
            Action<string, object> committed = PropertyCommitted;
            if (committed != null)
                foreach (KeyValuePair<string, object> change in changed)
                    committed(change.Key, change.Value);
        }

        protected void RaiseUiDefinitionChangedEvent()
        {
            EventHandler changed = UiDefinitionChanged;
            if (changed != null)
                changed(this, EventArgs.Empty);
        }

        protected object GetSetting(string key)
        {
            object value;
            lock (Settings)
                return Settings.TryGetValue(key, out value) ? value : null;
        }

        protected void SaveSetting(string key, object value)
        {
            lock (Settings)
                Settings[key] = value;
        }

        // What the host calls.

        public void SetUserAttribute(string attributeId, string attributeValue) { DeviceProtocol.SetUserAttribute(attributeId, attributeValue); }
        public void SetUserAttribute(string attributeId, bool attributeValue) { DeviceProtocol.SetUserAttribute(attributeId, attributeValue); }
        public void SetUserAttribute(string attributeId, ushort attributeValue) { DeviceProtocol.SetUserAttribute(attributeId, attributeValue); }

        public IOperationResult RunCommand(string command, params string[] parameters) { return DoCommand(command, parameters); }

        public string ReadUiDefinition(string uiFolderPath) { return GetUiDefinition(uiFolderPath); }

        /// <summary>
        /// The value last handed over by Commit; null before it.
        /// </summary>
        public object GetCommittedValue(string key)
        {
            object value;
            lock (_properties)
                return _committed.TryGetValue(key, out value) ? value : null;
        }
    }
}
