/*
 * Routes the driver framework's user-attribute updates to the hosting driver by attribute
 * identifier. Boolean and string delegates are optional properties set after construction and
 * skipped while null. The ushort delegates come from the constructor and are called without a null
 * check. Connection changes and received data are ignored.
 */
using System;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;

namespace ExtensionDevice_Shelly_Pro1PM_IP
{
    public class ShellyPro1PMProtocol : ABaseDriverProtocol
    {
        public Action<bool> ReceiveRelayControl { get; set; }
        public Action<string, bool> ReceiveTileVisibility { get; set; }

		public override void SetUserAttribute(string attributeId, bool attributeValue)
        {
            if(attributeId == "AllowRelayControl" && ReceiveRelayControl != null)
            {
                ReceiveRelayControl(attributeValue);
            }
            else if((attributeId == "ShowOnHomePage" || attributeId == "ShowInRoomPage") && ReceiveTileVisibility != null)
            {
                // The identifier is passed on so one handler can tell the home-page tile from the
                // room-page tile.
                ReceiveTileVisibility(attributeId, attributeValue);
            }
		}

        public Action<string> ReceiveLicenseKey { get; set; }

        public ShellyPro1PMProtocol(ISerialTransport transport, byte id, Action<ushort> receiveRunLimit, Action<string, ushort> receivePowerThreshold, Action<ushort> receiveInactivityLimit)
            : base(transport, id) { _receiveRunLimit = receiveRunLimit; _receivePowerThreshold = receivePowerThreshold; _receiveInactivityLimit = receiveInactivityLimit; }

		public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            if (attributeId == "LicenseKey")
            {
                var receive = ReceiveLicenseKey;
                // A local copy keeps the null check and the call on the same delegate; null
                // becomes an empty string and surrounding whitespace is trimmed.
                if (receive != null) receive((attributeValue ?? string.Empty).Trim());
            }
        }

        public override void SetUserAttribute(string attributeId, ushort attributeValue)
        {
            // Each match returns early, so only one delegate runs per update.
            if (attributeId == "LongRunLimitMinutes") { _receiveRunLimit(attributeValue); return; }
            if (attributeId == "InactivityLimitDays") { _receiveInactivityLimit(attributeValue); return; }
            // Both power thresholds share one delegate and are told apart by the identifier.
            if (attributeId == "RunningThresholdWatts" || attributeId == "IdleThresholdWatts") _receivePowerThreshold(attributeId, attributeValue);
        }

		/// <summary>
		/// Empty overrides: this protocol sends no device commands and parses no replies.
		/// </summary>
		protected override void ConnectionChangedEvent(bool connection){}

		protected override void ChooseDeconstructMethod(ValidatedRxData validatedData){}

        private readonly Action<ushort> _receiveRunLimit;
        private readonly Action<string, ushort> _receivePowerThreshold;
        private readonly Action<ushort> _receiveInactivityLimit;
    }
}
