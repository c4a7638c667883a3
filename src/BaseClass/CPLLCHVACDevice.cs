/*
 * A heating and cooling device as the host sees it: identity, current state, the setpoint ranges,
 * the mode tables (name shown to the host to controller value) and the commands the host sends.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>One setpoint and its range.</summary>
    public class CPLLCHVACSetPoint
    {
        /// <summary>
        /// min, max and step give a setpoint's range and increment; nothing in this class keeps
        /// value inside min..max or on a step, so that is left to the derived device.
        /// </summary>
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
        public double value { get; set; }
    }

    /// <summary>Heating and cooling device.</summary>
    public abstract class CPLLCHVACDevice
    {
        public string Manufacturer { get; set; } = String.Empty;
        public string Model { get; set; } = String.Empty;
        public string Name { get; set; } = String.Empty;
        public string ID { get; set; } = String.Empty;
        public string SerialNumber { get; set; } = String.Empty;

        public bool hasThermostat { get; set; }
        public bool hasSync { get; set; }
        /// <summary>
        /// When true, the device uses one setpoint instead of the heat and cool pair, and the zone
        /// tests then expect only sp and spC to be posted.
        /// </summary>
        public bool useSingleSetPoint { get; set; }
        public bool isCentigrade { get; set; }
        public bool hasHumidity { get; set; }
        public double humidity { get; set; }
        public bool isAvailable { get; set; } = true;

        public string acMode { get; set; } = String.Empty;
        public bool isOn { get; set; }
        public string currentMode { get; set; } = String.Empty;
        public double currentTemp { get; set; }
        public bool hasCurrentTemp { get; set; }
        public string currentFanMode { get; set; } = String.Empty;
        public string currentSmart { get; set; } = String.Empty;

        /// <summary>
        /// The three setpoints are get-only and created once, so a device updates their fields in
        /// place and callers may keep the references.
        /// </summary>
        public CPLLCHVACSetPoint heat { get; } = new CPLLCHVACSetPoint();
        public CPLLCHVACSetPoint cool { get; } = new CPLLCHVACSetPoint();
        public CPLLCHVACSetPoint auto { get; } = new CPLLCHVACSetPoint();

        /// <summary>
        /// Each table maps the name shown to the host to the controller value; the zone tests
        /// expect a command name outside the keys, such as "nonsense", to post nothing.
        /// </summary>
        public Dictionary<string, string> modes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> fanModes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> smartModes { get; } = new Dictionary<string, string>();

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public abstract void sendModeCommand(string mode);
        public abstract void sendFanCommand(string command);
        public abstract void sendSmartCommand(string command);
        public abstract void setHeatTemp(double temp);
        public abstract void setCoolTemp(double temp);
        public abstract void setAutoTemp(double temp);
        public abstract void sync();

        /// <summary>The state the host sees.</summary>
        public override string ToString()
        {
            // The tests match this text by prefix and by fragments such as "currentTemp: 75 ", so
            // the order, the labels and the single spaces must stay as they are; the doubles are
            // formatted with the current culture.
            return $"ID: {ID} isAvailable: {isAvailable} isOn: {isOn} currentMode: {currentMode} currentTemp: {currentTemp} heat: {heat.value} cool: {cool.value} auto: {auto.value} fan: {currentFanMode} smart: {currentSmart}";
        }
    }
}
