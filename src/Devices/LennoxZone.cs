/*
 * Represents one climate zone of a thermostat hub as a generic HVAC device. The hub feeds JSON
 * config and status into updateConfig, which caches the zone's raw config and setpoints and
 * updates the parsed fields. updateMode fills the mode tables once, and sync copies the cached
 * values into the base-class state in Fahrenheit or Celsius. Each command moves the zone onto a
 * program before writing to it. That program is the zone's manual program, or an override program
 * seeded from the cached setpoints and held, or the away program while the hub is away; the result
 * is sent through the hub's doHttpPost.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Program ids are laid out per zone from the bases below, so for zone 2 the manual, away and
	/// override programs are 18, 26 and 34. Ids under cManualBase are ordinary schedules.
	/// </summary>
	public class LennoxZone : CPLLCHVACDevice
	{
		public const string cSchedule     = "Schedule";
		public const string cManual       = "Manual";
		public const string cAway         = "Away";
		public const string cCirculate    = "Circulate";
		public const string cEmergencyHeat = "Emergency Heat";

		public const string cLennoxOff       = "off";
		public const string cLennoxHeat      = "heat";
		public const string cLennoxCool      = "cool";
		public const string cLennoxDual      = "heat and cool";
		public const string cLennoxEmergency = "emergency heat";

		/// <summary>
		/// Offsets added to zoneId to form this zone's manual, away and override program ids.
		/// </summary>
		public const int cManualBase = 16;
		public const int cAwayBase = 24;
		public const int cOverrideBase = 32;

		readonly SOLNOTECLennox       _hub;
		bool                       _modesInitialized;
		/// <summary>
		/// Accumulates every key ever seen under zoneConfig; sync reads the setpoint limits from
		/// it.
		/// </summary>
		readonly JObject           _configData = new JObject();
		int                        _zoneId;
		bool                       _hasConfig;
		bool                       _hasStatus;
		/// <summary>
		/// Holds the program the zone currently runs; -1 until a config carrying programId arrives.
		/// </summary>
		int                        _scheduleId = -1;
		/// <summary>
		/// Holds the last ordinary schedule (id below cManualBase); sendSmartCommand returns to it
		/// when leaving manual.
		/// </summary>
		int                        _programId = -1;
		bool                       _holdOn;
		bool                       _heatingOption = true;
		bool                       _coolingOption = true;
		bool                       _emergencyOption;
		string                     _systemMode = string.Empty;
		string                     _fanMode = string.Empty;
		string                     _tempOperation = string.Empty;
		bool                       _fanRunning;
		double                     _temperatureF;
		double                     _temperatureC;
		/// <summary>
		/// Defaults used until the first setpoints arrive; the Fahrenheit and Celsius copies are
		/// stored separately and are never converted from each other here.
		/// </summary>
		double                     _hsp = 68;
		double                     _hspC = 20;
		double                     _csp = 76;
		double                     _cspC = 24.5;
		double                     _sp = 72;
		double                     _spC = 22;
		/// <summary>
		/// Cache of every setpoint key received; makeManual copies it to seed the override program.
		/// </summary>
		JObject                    _lastConfig = new JObject();
		string                     _lastReport = string.Empty;

		internal LennoxZone(SOLNOTECLennox hub, int zoneId)
		{
			_hub = hub;

			this._zoneId = zoneId;

			Manufacturer = "Lennox";
			Model        = "Zone Thermostat";
			// zoneId is zero-based, so zone 0 is shown as "Lennox Zone 1" until the config
			// supplies a name.
			Name         = $"Lennox Zone {zoneId + 1}";
			hasThermostat = true;
			hasSync = true;
			useSingleSetPoint = false;
		}

		public int zoneId
		{
			get
			{
				return _zoneId;
			}
			private set
			{
				_zoneId = value;
			}
		}
		public bool hasConfig
		{
			get
			{
				return this._hasConfig;
			}
			private set
			{
				_hasConfig = value;
			}
		}
		public bool hasStatus
		{
			get
			{
				return this._hasStatus;
			}
			private set
			{
				_hasStatus = value;
			}
		}
		public int scheduleId
		{
			get
			{
				return this._scheduleId;
			}
			private set
			{
				this._scheduleId = value;
			}
		}
		public int programId
		{
			get
			{
				return this._programId;
			}
			private set
			{
				this._programId = value;
			}
		}
		public bool holdOn
		{
			get
			{
				return this._holdOn;
			}
			private set
			{
				this._holdOn = value;
			}
		}
		public bool heatingOption
		{
			get
			{
				return this._heatingOption;
			}
			private set
			{
				this._heatingOption = value;
			}
		}
		public bool coolingOption
		{
			get
			{
				return this._coolingOption;
			}
			private set
			{
				this._coolingOption = value;
			}
		}
		public bool emergencyOption
		{
			get
			{
				return this._emergencyOption;
			}
			private set
			{
				this._emergencyOption = value;
			}
		}
		public string systemMode
		{
			get
			{
				return this._systemMode;
			}
			private set
			{
				this._systemMode = value;
			}
		}
		public string fanMode
		{
			get
			{
				return this._fanMode;
			}
			private set
			{
				this._fanMode = value;
			}
		}
		public string tempOperation
		{
			get
			{
				return this._tempOperation;
			}
			private set
			{
				this._tempOperation = value;
			}
		}
		public bool fanRunning
		{
			get
			{
				return this._fanRunning;
			}
			private set
			{
				this._fanRunning = value;
			}
		}
		public double temperatureF
		{
			get
			{
				return this._temperatureF;
			}
			private set
			{
				this._temperatureF = value;
			}
		}
		public double temperatureC
		{
			get
			{
				return this._temperatureC;
			}
			private set
			{
				this._temperatureC = value;
			}
		}
		public double hsp
		{
			get
			{
				return this._hsp;
			}
			private set
			{
				this._hsp = value;
			}
		}
		public double hspC
		{
			get
			{
				return this._hspC;
			}
			private set
			{
				this._hspC = value;
			}
		}
		public double csp
		{
			get
			{
				return this._csp;
			}
			private set
			{
				this._csp = value;
			}
		}
		public double cspC
		{
			get
			{
				return this._cspC;
			}
			private set
			{
				this._cspC = value;
			}
		}
		public double sp
		{
			get
			{
				return this._sp;
			}
			private set
			{
				this._sp = value;
			}
		}
		public double spC
		{
			get
			{
				return this._spC;
			}
			private set
			{
				this._spC = value;
			}
		}
		internal JObject lastConfig
		{
			get
			{
				return this._lastConfig;
			}
			private set
			{
				this._lastConfig = value;
			}
		}
		internal string lastReport
		{
			get
			{
				return this._lastReport;
			}
			 set
			{
				this._lastReport = value;
			}
		}
		/// <summary>
		/// These compare the current program id with this zone's offsets; isReady needs at least
		/// one config section and one status with a temperature.
		/// </summary>
		public bool isManual { get { return scheduleId == cManualBase + zoneId; } }
		public bool isOverride { get { return scheduleId == cOverrideBase + zoneId; } }
		public bool isReady { get { return hasConfig && hasStatus; } }


		public override string ToString()
		{
			return String.Format("{0} zoneName: {1} systemMode: {2} fanMode: {3} hsp: {4} csp: {5} sp: {6} scheduleId: {7} hold: {8} tempOperation: {9} fanRunning: {10} humidity: {11} isAvailable: {12}", 
				base.ToString(),
				this.Name,
				this.systemMode,
				this.fanMode,
				this.hsp,
				this.csp,
				this.sp,
				this.scheduleId,
				this.holdOn,
				this.tempOperation,
				this.fanRunning,
				this.humidity,
				this.isAvailable);
		}
		/// <summary>
		/// Builds the device ID as "systemId:zoneId", so zones on one system share a serial number
		/// but get distinct IDs. An empty model keeps the default.
		/// </summary>
		internal void init(string systemId, string model)
		{
			onConsole?.Invoke(@"[" + Name + @"]  init systemId: " + systemId + @" model: " + model);

			this.ID = String.Format("{0}:{1}", systemId, zoneId);
			this.SerialNumber = systemId;
			if (!String.IsNullOrEmpty(model))
			{
				this.Model = model;
			}
		}
		/// <summary>
		/// Returns the default when the token, the key or its value is missing or null, or when the
		/// text does not parse as a number in invariant culture.
		/// </summary>
		static double jvalue(JToken  jt, string key, double defaultValue)
		{
			var value = jt == null ? null : jt[key];
			if (value == null || value.Type == JTokenType.Null) return defaultValue;
			double n;
			if (!Double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n)) return defaultValue;
			return n;
		}
		static string svalue(JToken jt, string key, string defaultValue)
		{
			var value = jt == null ? null : jt[key];
			if (value != null && value.Type != JTokenType.Null) return value.ToString();
			return defaultValue;
		}
		/// <summary>
		/// Accepts a JSON boolean, or the text "on" (any case) or "1" as true. Any other text
		/// counts as false rather than as the default.
		/// </summary>
		static bool bvalue(JToken jt, string key, bool defaultValue)
		{
			var value = jt == null ? null : jt[key];
			if (value == null || value.Type == JTokenType.Null) return defaultValue;
			if (value.Type == JTokenType.Boolean) return (bool)value;
			return string.Equals(value.ToString(), "on", StringComparison.OrdinalIgnoreCase) || value.ToString() == "1";
		}

		/// <summary>
		/// Either section may be absent; each one present updates only the fields it carries and
		/// keeps the rest.
		/// </summary>
		internal void updateConfig(JObject config)
		{
			onConsole?.Invoke(@"[" + Name + @"]  updateConfig");

			var zoneConfig = config["zoneConfig"] as JObject;
			if (zoneConfig != null)
			{
				var name = svalue(zoneConfig, "name", string.Empty);
				if (name != string.Empty)
				{
					Name = name;
				}

				heatingOption = bvalue(zoneConfig, "heatingOption", heatingOption);
				coolingOption = bvalue(zoneConfig, "coolingOption", coolingOption);
				emergencyOption = bvalue(zoneConfig, "emergencyOption", emergencyOption);

				foreach (var kv in zoneConfig)
				{
					_configData[kv.Key] = kv.Value?.DeepClone();
				}

				// A programId below cManualBase is also remembered as the schedule to go back to.
				// Manual, away and override ids only change scheduleId.
				if (zoneConfig["programId"] != null)
				{
					scheduleId = (int)jvalue(zoneConfig, "programId", scheduleId);
					if (scheduleId >= 0 && scheduleId < cManualBase)
					{
						programId = scheduleId;
					}
				}

				var hold = zoneConfig["holdActivity"] as JObject;
				if (hold != null)
				{
					// A hold counts only when it is temporary and targets this zone's override
					// program. A holdActivity without those fields clears holdOn.
					holdOn = bvalue(hold, "isTemporary", false) && (int)jvalue(hold, "programId", -1) == cOverrideBase + zoneId;
				}

				hasConfig = true;
			}

			var status = config["zoneStatus"] as JObject;
			if (status != null)
			{
				// Status counts as received only once a temperature arrives. Celsius falls back to
				// a conversion rounded to 0.1, e.g. 72 F gives 22.2 C.
				if (status["temperature"] != null && status["temperature"].Type != JTokenType.Null)
				{
					temperatureF = jvalue(status, "temperature", temperatureF);
					temperatureC = jvalue(status, "temperatureDisplayC", Math.Round(((temperatureF - 32) * 5) / 9, 1));
					hasStatus = true;
				}
				var humidity = status["relativeHumidity"];
				// Humidity is taken only when sensorSelect is "local" or absent.
				if (humidity != null && humidity.Type != JTokenType.Null && svalue(status, "sensorSelect", "local") == "local")
				{
					hasHumidity = true;
					this.humidity = jvalue(status, "relativeHumidity", this.humidity);
				}

				tempOperation = svalue(status, "tempOperation", tempOperation);
				fanRunning = bvalue(status, "fanRunning", fanRunning);

				var setpoints = status["setpoints"] as JObject;
				if (setpoints != null)
				{
					updateSetPoints(setpoints);
				}
			}
		}
		/// <summary>
		/// Reads the min and max in the unit the device displays, keeping the previous bound when a
		/// key is missing. The auto range spans both: heat 40–90 and cool 60–99 give auto 40–99.
		/// </summary>
		private void updateLimit(JObject limit)
		{
			onConsole?.Invoke(@"[" + Name + @"]  updateLimit");
			var centigrade = isCentigrade;
			heat.min = centigrade ? jvalue(limit, "minHspC", heat.min) : jvalue(limit, "minHsp", heat.min);
			heat.max = centigrade ? jvalue(limit, "maxHspC", heat.max) : jvalue(limit, "maxHsp", heat.max);
			cool.min = centigrade ? jvalue(limit, "minCspC", cool.min) : jvalue(limit, "minCsp", cool.min);
			cool.max = centigrade ? jvalue(limit, "maxCspC", cool.max) : jvalue(limit, "maxCsp", cool.max);
			heat.step = centigrade ? 0.5 : 1.0;
			cool.step = centigrade ? 0.5 : 1.0;
			auto.min = Math.Min(heat.min, cool.min);
			auto.max = Math.Max(heat.max, cool.max);
			auto.step = centigrade ? 0.5 : 1.0;
		}
		internal void updateSetPoints(JObject setpoints)
		{
			onConsole?.Invoke(@"[" + Name + @"]  updateSetPoints");

			foreach (var kv in setpoints)
			{
				lastConfig[kv.Key] = kv.Value?.DeepClone();
			}

			this.systemMode = svalue(setpoints, "systemMode", systemMode);
			fanMode = svalue(setpoints, "fanMode", fanMode);
			hsp = jvalue(setpoints, "hsp", hsp);
			hspC = jvalue(setpoints, "hspC", hspC);
			csp = jvalue(setpoints, "csp", csp);
			cspC = jvalue(setpoints, "cspC", cspC);
			sp = jvalue(setpoints, "sp", sp);
			spC = jvalue(setpoints, "spC", spC);
		}
		/// <summary>
		/// Runs only once; later calls, even with other units or options, change nothing. That
		/// means heatingOption and coolingOption must already be set by updateConfig when it first
		/// runs.
		/// </summary>
		internal void updateMode(bool centigrade, bool singlesp)
		{
			onConsole?.Invoke(@"[" + Name + @"]  updateMode (" + Name + @") centigrade: " + centigrade + @" singlesp: " + singlesp);
			if (_modesInitialized) return;
			isCentigrade = centigrade;
			useSingleSetPoint = singlesp;

			modes.Clear();
			modes.Add(cLennoxOff, SOLNOTECLennox.cModeOff);
			if (heatingOption) modes.Add(cLennoxHeat, SOLNOTECLennox.cModeHeat);
			if (coolingOption) modes.Add(cLennoxCool, SOLNOTECLennox.cModeCool);
			// The dual mode is offered only when the zone supports both heating and cooling.
			if (heatingOption && coolingOption) modes.Add(cLennoxDual, SOLNOTECLennox.cModeAuto);

			fanModes.Clear();
			fanModes.Add(SOLNOTECLennox.cFanModeLow, SOLNOTECLennox.cSmartLow);
			fanModes.Add(SOLNOTECLennox.cFanModeHigh, SOLNOTECLennox.cSmartHigh);
			fanModes.Add(SOLNOTECLennox.cFanModeMedium, SOLNOTECLennox.cSmartAutomatic);

			smartModes.Clear();
			smartModes.Add(SOLNOTECLennox.cSmartSchedule, cSchedule);
			smartModes.Add(SOLNOTECLennox.cSmartManual, cManual);
			smartModes.Add(SOLNOTECLennox.cSmartAway, cAway);
			_modesInitialized = true;
		}
		/// <summary>
		/// Copies the cached zone state into the base-class fields, in the unit chosen by
		/// isCentigrade. The hub's away flag takes priority over manual when the smart mode is
		/// picked.
		/// </summary>
		internal void sync(bool away, bool singlesp)
		{
			onConsole?.Invoke(@"[" + Name + @"]  sync away: " + away);
			this.useSingleSetPoint = singlesp;
			var centigrade = isCentigrade;

			updateLimit(_configData);

			acMode = this.systemMode;
			// An empty systemMode, meaning no setpoints have arrived yet, counts as off.
			isOn = systemMode != SOLNOTECLennox.cModeOff && systemMode != string.Empty;
			currentMode = modeName(systemMode);
			currentTemp = centigrade ? temperatureC : temperatureF;
			hasCurrentTemp = hasStatus;
			heat.value = centigrade ? hspC : hsp;
			cool.value = centigrade ? cspC : csp;
			if (useSingleSetPoint) auto.value = centigrade ? spC : sp;
			else
			{
				switch (systemMode)
				{
					case SOLNOTECLennox.cModeCool:
						auto.value = cool.value; break;
					case SOLNOTECLennox.cModeAuto:
						// With two setpoints in auto, the single value is their midpoint. Celsius
						// rounds the sum to whole degrees and halves it, so 20 + 24.5 = 44.5
						// becomes 45, giving 22.5. Fahrenheit rounds the midpoint, so 68 and 75
						// give 71.5, which becomes 72.
						auto.value = centigrade ? Math.Round((heat.value + cool.value), MidpointRounding.AwayFromZero) / 2 : Math.Round((heat.value + cool.value) / 2.0, MidpointRounding.AwayFromZero); break;
					default:
						auto.value = heat.value; break;
				}
			}
			currentFanMode = reverseMap(fanModes, fanMode);
			currentSmart = away ?  SOLNOTECLennox.cSmartAway : (isManual ? SOLNOTECLennox.cSmartManual : SOLNOTECLennox.cSmartSchedule);
		}
	    /// <summary>
	    /// Finds the first key whose value matches. When none matches it returns the value itself,
	    /// so an unknown fan mode passes through unchanged.
	    /// </summary>
	    private static string reverseMap(Dictionary<string, string> map, string value)
	    {
	        return map.FirstOrDefault(kv => kv.Value == value).Key ?? value;
	    }

		/// <summary>
		/// Maps a hub mode value back to its display name; any unrecognised mode, including null,
		/// is returned as given.
		/// </summary>
		public static string modeName(string mode)
		{
			string s = mode ?? string.Empty;
			if (s == SOLNOTECLennox.cModeOff)
				return cLennoxOff;
			if (s == SOLNOTECLennox.cModeHeat)
				return cLennoxHeat;
			if (s == SOLNOTECLennox.cModeCool)
				return cLennoxCool;
			if (s == SOLNOTECLennox.cModeAuto)
				return cLennoxDual;
			if (s == SOLNOTECLennox.cModeManualEmergency)
				return cLennoxEmergency;
			return mode;
		}

		/// <summary>
		/// Used by toFC on a Fahrenheit value; converts it to Celsius rounded to the nearest 0.5.
		/// For example, 72 gives 22.22, which becomes 22.
		/// </summary>
		static double fToCAdj(double fahrenheit)
		{
			return Math.Round(((fahrenheit - 32) * 5) / 9 * 2, MidpointRounding.AwayFromZero) / 2;
		}
		/// <summary>
		/// Used by toFC on a Celsius value; converts it to whole-degree Fahrenheit. For example, 22
		/// gives 71.6, which becomes 72.
		/// </summary>
		static double cToFAdj(double celsius)
		{
			return Math.Round(celsius * 9 / 5 + 32, MidpointRounding.AwayFromZero);
		}
		/// <summary>
		/// Rounds the input in the display unit first: Celsius to 0.5, Fahrenheit to whole degrees.
		/// It then derives the other unit, so both values sent always agree.
		/// </summary>
		void toFC(double value, out double F, out double C)
		{
			if (isCentigrade)
			{
				C = Math.Round(value * 2, MidpointRounding.AwayFromZero) / 2;
				F = cToFAdj(C);
			}
			else
			{
				F = Math.Round(value, MidpointRounding.AwayFromZero);
				C = fToCAdj(F);
			}
		}
		/// <summary>
		/// Wraps the setpoints as the single raw entry of a schedule; the program id given is
		/// placed in the outer "zoneId" field.
		/// </summary>
		static JObject createScheduleProgram(int zoneId, JObject setpoints)
		{
			return new JObject
			{
				["currentActivity"] = new JArray
				{
					new JObject
					{
						["Schedule"] = new JObject
						{
							["raw"] = new JArray { new JObject { ["zoneId"] = 0, ["setpoints"] = setpoints } }
						},
						["zoneId"] = zoneId
					}
				}
			};
		}
		/// <summary>
		/// Addresses a zoneConfig change to this zone; requestProgram and requestHoldOn both send
		/// through it.
		/// </summary>
		JObject createZoneConfig(JObject setpoints)
		{
			return new JObject
			{
				["zoneConfig"] = new JArray
				{
					new JObject { ["zoneConfig"] = setpoints, ["zoneId"] = zoneId }
				}
			};
		}
		bool requestProgram(int programId)
		{
			onConsole?.Invoke(@"[" + Name + @"]  requestProgram " + programId);
			return _hub.doHttpPost(createZoneConfig(new JObject { ["programId"] = programId }));
		}
		/// <summary>
		/// Sets or clears the temporary hold that points this zone at its override program; the
		/// other hold fields are fixed.
		/// </summary>
		bool requestHoldOn(bool hold)
		{
			onConsole?.Invoke(@"[" + Name + @"]  requestHoldOn " + hold);
			var holdActivity = new JObject
			{
				["programId"] = cOverrideBase + zoneId,
				["fan"] = @"off",
				["isTemporary"] = hold,
				["mode"] = @"heat_cool",
				["until"] = @"bedtime"
			};

			return _hub.doHttpPost(createZoneConfig(new JObject { ["holdActivity"] = holdActivity }));
		}
		/// <summary>
		/// Returns the program id the next setpoint write should target, or -1 on failure. While
		/// the hub is away it targets the away program without sending anything. An existing manual
		/// or override program is reused as is. Otherwise the cached setpoints are copied into the
		/// override program first, so fields not being changed keep their current values, and then
		/// the hold is switched on.
		/// </summary>
		int makeManual()
		{
			onConsole?.Invoke(@"[" + Name + @"]  makeManual");
			if (_hub.away) return cAwayBase + zoneId;

			if (isManual) return cManualBase + zoneId;
			if (isOverride) return cOverrideBase + zoneId;

			JObject toSend;
			lock (_hub.syncObj())
			{
				// The copy is taken while holding the hub's shared lock.
				toSend = (JObject)lastConfig.DeepClone();
			}
			toSend.Remove("zoneId"); 

			// Seeding needs at least a systemMode and one setpoint, which means updateSetPoints
			// must have run at least once.
			if (toSend["systemMode"] == null || (toSend["hsp"] == null && toSend["sp"] == null))
			{
				_hub.onError?.Invoke(Name + @"  makeManual MISSING systemMode/fanMode/temperatureF");
				return -1;
			}
			if (!_hub.doHttpPost(createScheduleProgram(cOverrideBase + zoneId, toSend))) return -1;
			if (!requestHoldOn(true)) return -1;
			return cOverrideBase + zoneId;
		}
		public override void sendModeCommand(string mode)
		{
			onConsole?.Invoke(@"[" + Name + @"]  sendModeCommand mode: " + mode);
			try
			{
				string value;
				if (!modes.TryGetValue(mode ?? string.Empty, out value)) return;

				// A mode change always goes through the manual program, not the override program
				// used for setpoints. The zone is switched to manual first, and nothing is written
				// if that request fails.
				if (!isManual && !requestProgram(cManualBase + zoneId)) return;
				_hub.doHttpPost(createScheduleProgram(cManualBase + zoneId, new JObject { ["systemMode"] = value }));
			}
			catch (Exception e)
			{
				onException?.Invoke(@"[" + Name + @"]  sendModeCommand ", e);
			}
		}
		public override void sendFanCommand(string command)
		{
			onConsole?.Invoke(@"[" + Name + @"]  sendFanCommand command: " + command);
			try
			{
				string value;
				if (!fanModes.TryGetValue(command ?? string.Empty, out value)) return;

				// A fan change is written to whatever program makeManual returns, and is dropped
				// if that returns -1.
				var programId = makeManual();
				if (programId >= 0) _hub.doHttpPost(createScheduleProgram(programId, new JObject { ["fanMode"] = value }));
			}
			catch (Exception e)
			{
				onException?.Invoke(@"[" + Name + @"]  sendFanCommand ", e);
			}
		}
		public override void sendSmartCommand(string command)
		{
			onConsole?.Invoke(@"[" + Name + @"]  sendSmartCommand command: " + command);
			try
			{
				if (!smartModes.ContainsKey(command ?? string.Empty)) return;

				// Away is handled wholly by the hub. Any other choice first leaves away, then
				// continues below.
				if (command == SOLNOTECLennox.cSmartAway)
				{
					_hub.setAway(true);
					return;
				}
				else if (_hub.away)
				{
					_hub.setAway(false);
				}

				if (command == SOLNOTECLennox.cSmartManual)
				{
					if (!isManual) requestProgram(cManualBase + zoneId);
					return;
				}

				// Returning to the schedule clears the override hold and, if the zone is on
				// manual, restores the last ordinary schedule seen in updateConfig.
				if (isOverride || holdOn) requestHoldOn(false);	

				if (isManual)
				{
					if (programId >= 0) requestProgram(programId);
					else _hub.onError?.Invoke(Name + @" requested Smart Schedule, but no programId was received Manual Hold not removed!");
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(@"[" + Name + @"]  sendSmartCommand ", e);
			}
		}
		/// <summary>
		/// bumpper says which setpoint the user moved. When it is true, heat moved, so cool is
		/// pushed up to keep the deadband. Otherwise cool moved and heat is pushed down. With a
		/// deadband of 3, heat 75 and cool 76 give cool 78 when bumped, or heat 73 when not.
		/// </summary>
		void setTemp(double HSP, double CSP, bool bumpper)
		{
			onConsole?.Invoke(@"[" + Name + @"]  setTemp (" + Name + @") HSP: " + HSP + @" CSP: " + CSP + @" bumpper: " + bumpper);
			double hf, hc, cf, cc;
			toFC(HSP, out hf, out hc);
			toFC(CSP, out cf, out cc); 

			var deadbandF = _hub.deadbandF;
			var deadbandC = _hub.deadbandC;
			if (bumpper)
			{
				if (cf < hf + deadbandF) cf = hf + deadbandF;
				if (cc < hc + deadbandC) cc = hc + deadbandC;
			}
			else
			{
				if (cf < hf + deadbandF) hf = cf - deadbandF;
				if (cc < hc + deadbandC) hc = cc - deadbandC;
			}

			var programId = makeManual();
			if (programId < 0) return;

			// The Fahrenheit values are truncated to integers; Celsius keeps its half degrees.
			_hub.doHttpPost(createScheduleProgram(programId,
				new JObject
				{
					["hsp"] = (int)hf,
					["hspC"] = hc,
					["csp"] = (int)cf,
					["cspC"] = cc
				}));
		}
		void setSP(double SP)
		{
			onConsole?.Invoke(@"[" + Name + @"]  setSP SP: " + SP);
			double f, c;
			toFC(SP, out f, out c);
			var programId = makeManual();
			if (programId < 0) return;
			_hub.doHttpPost(createScheduleProgram(programId, new JObject { ["sp"] = (int)f, ["spC"] = c }));
		}
		public override void setHeatTemp(double temp)
		{
			onConsole?.Invoke(@"[" + Name + @"]  setHeatTemp (" + Name + @") temp: " + temp);
			try
			{
				// With two setpoints, the other setpoint is passed at its current displayed value,
				// so setTemp can enforce the deadband against it.
				if (useSingleSetPoint) setSP(temp);
				else setTemp(temp, cool.value, true);
			}
			catch (Exception e)
			{
				onException?.Invoke(@"[" + Name + @"]  setHeatTemp ", e);
			}
		}
		public override void setCoolTemp(double temp)
		{
			onConsole?.Invoke(@"[" + Name + @"]  setCoolTemp (" + Name + @") temp: " + temp);
			try
			{
				if (useSingleSetPoint) setSP(temp);
				else setTemp(heat.value, temp, false);
			}
			catch (Exception e)
			{
				onException?.Invoke(@"[" + Name + @"]  setCoolTemp ", e);
			}
		}
		public override void setAutoTemp(double temp)
		{
			onConsole?.Invoke(@"[" + Name + @"]  setAutoTemp (" + Name + @") temp: " + temp + @" mode: " + systemMode);
			try
			{
				if (useSingleSetPoint)
				{
					setSP(temp);
					return;
				}
			
				switch (systemMode)
				{
					case SOLNOTECLennox.cModeCool:
						setCoolTemp(temp);
						break;
					case SOLNOTECLennox.cModeAuto:
						var deadband = isCentigrade ? _hub.deadbandC : _hub.deadbandF;
						//Get the existing band and keep it intact
						var band = Math.Max(cool.value - heat.value, deadband) / 2;
						setTemp(temp - band, temp + band, true);
						break;
					default:
						setHeatTemp(temp);
						break;

				}
			}
			catch (Exception e)
			{
				onException?.Invoke(@"[" + Name + @"]  setAutoTemp ", e);
			}
		}
		/// <summary>
		/// Delegates to the hub, which is passed this zone.
		/// </summary>
		public override void sync()
		{
			onConsole?.Invoke(@"[" + Name + @"]  sync");
			_hub.sync(this);
		}
	}
}
