/*
 * Base of a linked device driver: the callbacks that report to the host, the identity and link
 * state that the driver fills in, and the mode names and controller values that its devices map
 * between.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>Base of a device driver.</summary>
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        /// <summary>Controller system modes.</summary>
        public const string cModeOff = "off";
        public const string cModeHeat = "heat";
        public const string cModeCool = "cool";
        public const string cModeAuto = "auto";
        public const string cModeManualEmergency = "emergency";

        /// <summary>Fan mode names shown to the host.</summary>
        public const string cFanModeLow = "Low";
        public const string cFanModeMedium = "Medium";
        public const string cFanModeHigh = "High";

        /// <summary>Controller fan modes.</summary>
        public const string cSmartLow = "low";
        public const string cSmartHigh = "high";
        public const string cSmartAutomatic = "automatic";

        /// <summary>Smart mode names shown to the host.</summary>
        public const string cSmartSchedule = "Schedule";
        public const string cSmartManual = "Manual";
        public const string cSmartAway = "Away";

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action onEnd;
        public Action onInvalidIP;
        public Action<string> onError;
        public Action<CPLLCHVACDevice> onAdd;
        public Action<CPLLCHVACDevice> onUpdate;

        public string Address { get; protected set; } = String.Empty;
        public string SerialNumber { get; protected set; } = String.Empty;
        public string FirmwareVersion { get; protected set; } = String.Empty;
        public string Model { get; protected set; } = String.Empty;
        public bool isLinked { get; protected set; }
        public bool isOnline { get; protected set; }

        /// <summary>Stops the device.</summary>
        public virtual void Dispose() { }
    }
}
