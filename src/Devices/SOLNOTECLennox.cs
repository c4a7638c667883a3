/*
 * Links to a networked heating and cooling controller over HTTP, logs in under an application id,
 * and runs a background long-poll thread that turns pushed JSON messages into per-zone state, then
 * raises add and update callbacks to the host. Link rebuilds the command connection, starts a
 * fresh Poll and waits on its FirstTry event, which parseCallback sets once device data and a
 * paired zone exist. Zones, flags and the current Poll are guarded by mLock, and requests on the
 * command connection are serialized by mHttpLock. Callbacks are always raised outside mLock from
 * lists gathered inside it. Dispose and a re-link stop the running Poll through its Abort event
 * before anything else.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>Lennox</summary>
    public class SOLNOTECLennox : SOLNOTECBaseActions
    {
        /// <summary>TCP port.</summary>
        public const int cPort = 443;

        /// <summary>Long poll time in seconds.</summary>
        public const int cLongPoll = 15;

        /// <summary>Maximum number of zones.</summary>
        public const int cMaxZones = 4;

        /// <summary>Target name.</summary>
        public const string cTarget = "LCC";

        /// <summary>
        /// Guards mZones, mPoll, mReady, mIsDisposed and the parsed device fields; zones to report
        /// are copied into lists under it so add and update handlers never run while it is held.
        /// </summary>
        private readonly object mLock = new object();
        /// <summary>
        /// Serializes every request on mHttp (login, logout, commands) and its replacement, so only
        /// one request uses that connection at a time; the long poll uses its own connection and
        /// does not take this lock.
        /// </summary>
        private readonly object mHttpLock = new object();
        /// <summary>
        /// Keyed by pairing id; parsePairings only creates keys 0 to cMaxZones - 1, and entries are
        /// never removed.
        /// </summary>
        private readonly Dictionary<int, LennoxZone> mZones = new Dictionary<int, LennoxZone>();
        /// <summary>
        /// Current poll; replaced on each Link and set to null by abortPoll.
        /// </summary>
        private Poll mPoll;
        private SOLNOTECHttp mHttp;
        private string mBaseAddress = String.Empty;
        /// <summary>
        /// Stays false until the first Link has finished waiting; until then parseCallback caches
        /// zone state but leaves adding to Link.
        /// </summary>
        private bool mReady = false;
        private bool mIsDisposed = false;
        /// <summary>
        /// Set once a name and compatibility block has been parsed; one of the two conditions for
        /// signalling FirstTry.
        /// </summary>
        private bool mDeviceData = false;
        /// <summary>
        /// Zero means no zone count has been reported, which isZoneIncluded treats as no limit.
        /// </summary>
        private int mZoneCount = 0;
        /// <summary>
        /// Serial from connection details, used as a fallback zone id on S40 units when no
        /// controller serial is known.
        /// </summary>
        private string mS40Number = String.Empty;
        /// <summary>
        /// This flag and mSmartFeature are kept across messages because each can arrive alone, and
        /// smartAway needs both.
        /// </summary>
        private bool mSmartActive = false;
        private string mSmartFeature = String.Empty;

        /// <summary>Get the zones.</summary>
        public List<LennoxZone> Zones { get { lock (mLock) return mZones.Values.ToList(); } }

        /// <summary>Application identification used to log in.</summary>
        public string applicationId
        {
            get { return mApplicationId; }
            set { mApplicationId = value; }
        }
        /// <summary>
        /// Used in the login, logout and poll URLs and as senderId in every message envelope.
        /// </summary>
        private string mApplicationId = "E02-4G-0175";

        /// <summary>First connection timeout in seconds.</summary>
        public int firstSeconds
        {
            get { return mFirstSeconds; }
            set { mFirstSeconds = value; }
        }
        /// <summary>
        /// Link waits this many seconds, at least one, for first data before reporting an error and
        /// carrying on.
        /// </summary>
        private int mFirstSeconds = 20;

        /// <summary>Number of missed tries before link is offline.</summary>
        public int missedTries
        {
            get { return mMissedTries; }
            set { mMissedTries = value; }
        }
        /// <summary>
        /// Count of consecutive failures at which delayError marks the device and its zones
        /// offline.
        /// </summary>
        private int mMissedTries = 2;

        /// <summary>Friendly name.</summary>
        public string Name { get { return mName; } }
        private void setName(string value) { mName = value; }
        private string mName = String.Empty;

        /// <summary>Device type.</summary>
        public string productType { get { return mProductType; } }
        private void setProductType(string value) { mProductType = value; }
        private string mProductType = String.Empty;

        /// <summary>System of temperature.</summary>
        public bool celsius { get { return mCelsius; } }
        private void setCelsius(bool value) { mCelsius = value; }
        private bool mCelsius = false;

        /// <summary>Device provides one off setpoint.</summary>
        public bool singleSetPoint { get { return mSingleSetPoint; } }
        private void setSingleSetPoint(bool value) { mSingleSetPoint = value; }
        private bool mSingleSetPoint = false;

        /// <summary>Fahrenheit dead band.</summary>
        public double deadbandF { get { return mDeadbandF; } }
        private void setDeadbandF(double value) { mDeadbandF = value; }
        private double mDeadbandF = 3.0;

        /// <summary>Celsius dead band.</summary>
        public double deadbandC { get { return mDeadbandC; } }
        private void setDeadbandC(double value) { mDeadbandC = value; }
        /// <summary>
        /// Default equals what parseConnectionDetails derives from the default 3.0 F deadband.
        /// </summary>
        private double mDeadbandC = 1.5;

        /// <summary>Manual away mode as set away mode.</summary>
        public bool manualAway { get { return mManualAway; } }
        private void setManualAway(bool value) { mManualAway = value; }
        private bool mManualAway = false;

        /// <summary>Smart away mode from feature monitoring.</summary>
        public bool smartAway { get { return mSmartAway; } }
        private void setSmartAway(bool value) { mSmartAway = value; }
        private bool mSmartAway = false;

        /// <summary>Away mode, manual or smart.</summary>
        public bool away { get { return manualAway || smartAway; } }

        /// <summary>Indicates if a central device.</summary>
        public bool central { get { return mCentral; } }
        private void setCentral(bool value) { mCentral = value; }
        private bool mCentral = false;

        /// <summary>Returns true if the device is product type S40.</summary>
        public bool isS40 { get { return string.Equals(productType, "S40", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>Default constructor.</summary>
        public SOLNOTECLennox()
        {
        }

        /// <summary>Shared lock sync.</summary>
        internal object syncObj() { return mLock; }

        #region Startup/Shutdown routines

        /// <inheritdoc />
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECLennox TCP : Dispose");
            try
            {
                // The flag is set first so Link, startPoll and parseCallback, which check it, stop
                // early; abortPoll(true) then logs out over mHttp, so mHttp must be disposed only
                // afterwards.
                lock (mLock) mIsDisposed = true;
                abortPoll(true);
                lock (mHttpLock)
                {
                    mHttp?.Dispose();
                    mHttp = null;
                }
                isLinked = false;
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECLennox TCP : Dispose", ex); }
        }

        /// <summary>Sets the console tracker.</summary>
        public void setConsole(Action<string> console)
        {
            // The console is pushed to the command connection, the poll connection and each
            // existing zone; zones created later get it when parsePairings builds them.
            onConsole = console;
            onConsole?.Invoke("SOLNOTECLennox : setConsole");
            var http = mHttp;
            if (http != null) http.onConsole = console;
            lock (mLock)
            {
                if (mPoll?.LennoxHttp != null) mPoll.LennoxHttp.onConsole = console;
                foreach (LennoxZone zone in mZones.Values) zone.onConsole = console;
            }
        }

        /// <summary>Returns true if it looks like an IP address.</summary>
        public static bool isAddress(string host)
        {
            // Any string IPAddress.TryParse accepts passes; otherwise only letters, digits,
            // hyphens and dots are allowed and the name must not be all digits, so "host_1" and an
            // empty string are rejected.
            if (IPAddress.TryParse(host ?? String.Empty, out _)) return true;
            return Regex.IsMatch(host ?? String.Empty, @"^[A-Za-z\-0-9\.]+$") && (!Regex.IsMatch(host, @"^[0-9]+$"));
        }

        /// <summary>Begins linking the device.</summary>
        public void Link(string host, int port = cPort)
        {
            onConsole?.Invoke($"SOLNOTECLennox TCP : Link, host = {host}, port = {port}");
            try
            {
                // Always paired with onEnd in the finally block, including on early returns.
                onBegin?.Invoke(); // signal starting link
                host = (host ?? String.Empty).Trim();
                if (!isAddress(host))
                {
                    onConsole?.Invoke("SOLNOTECLennox: Link Invalid host " + host + " passed in!");
                    onInvalidIP?.Invoke();
                    return;
                }
                if ((port <= 0) || (port > IPEndPoint.MaxPort)) port = cPort;
                Address = ((port == cPort) ? host : $"{host}:{port}");
                mBaseAddress = $"{((port == cPort) ? "https" : "http")}://{host}:{port}";
                bool wasReady;
                // Captured before relinking so zones already reported by an earlier Link are not
                // added again.
                lock (mLock) wasReady = mReady;
                lock (mHttpLock)
                {
                    // Returns without building a connection once Dispose has begun.
                    if (mIsDisposed) return; // just abort
                    mHttp?.Dispose();
                    // Commands use this connection with a 10 timeout argument, while Loop builds
                    // its own, so a command is never queued behind the held long-poll request.
                    mHttp = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
                    mHttp.Link(mBaseAddress, 10, "application/json"); // link connection (but no connection open)
                }
                // Stops any earlier loop without logging out, since the new poll logs in again
                // itself.
                abortPoll(false);
                Poll poll = startPoll();
                if (poll == null) return; // we aborted after abort
                // A timeout only raises onError; zones found so far are still added and isLinked
                // is still set, and zones seen later are added by parseCallback because mReady is
                // now true.
                if (!poll.FirstTry.WaitOne(Math.Max(1, firstSeconds) * 1000))
                {
                    onError?.Invoke("CCLennox: " + Address + " Did not connect with Lennox controller.");
                }
                List<LennoxZone> adds = new List<LennoxZone>();
                lock (mLock)
                {
                    if (mIsDisposed) return; // just abort
                    mReady = true; // can process callback form now on
                    // isToLink can also stamp a serial and model onto a zone through
                    // isZoneAddressable.
                    foreach (LennoxZone zone in mZones.Values.Where(isToLink))
                    {
                        zone.updateMode(celsius, singleSetPoint);
                        zone.sync(away, singleSetPoint);
                        // On a relink, zones with a cached report were reported before and are
                        // skipped; otherwise lastReport caches the report so parseCallback later
                        // treats a change as an update, not a second add.
                        if (wasReady && (zone.lastReport != string.Empty)) continue; // have high chance already linked
                        zone.lastReport = zone.ToString(); // ensure in cache so add happens next
                        adds.Add(zone);
                    }
                }
                foreach (LennoxZone zone in adds) addZone(zone);
                isLinked = true;
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECLennox TCP : Link", ex); }
            finally { onEnd?.Invoke(); } // signal ending link
        }

        /// <summary>Start the poll loop.</summary>
        private Poll startPoll()
        {
            onConsole?.Invoke("SOLNOTECLennox: Starting connection monitor...");
            // The poll keeps its own copy of the base address for the loop thread.
            Poll poll = new Poll { LennoxAddress = mBaseAddress };
            lock (mLock)
            {
                // After Dispose no poll is stored and no thread starts; Link treats null as a
                // silent abort.
                if (mIsDisposed) return null;
                mPoll = poll;
            }
            // Background thread, so it does not keep the process alive; it is handed this Poll, so
            // an old loop keeps watching its own Abort after mPoll is replaced.
            new Thread(() => Loop(poll)) { IsBackground = true, Name = "Lennox Poll Loop" }.Start(); // start poll thread
            return poll;
        }

        /// <summary>Aborts poll loop.</summary>
        private void abortPoll(bool logout)
        {
            onConsole?.Invoke($"SOLNOTECLennox: abortPoll, logout = {logout}");
            Poll poll;
            SOLNOTECHttp http;
            lock (mLock)
            {
                poll = mPoll;
                mPoll = null;
                if (poll == null) return; // not running
                // Abort is set and the connection detached in the same lock in which Loop checks
                // Abort before creating a connection, so an aborted poll never gets a new one.
                poll.Abort.Set(); // make Loop() leave by setting Abort event
                http = poll.LennoxHttp;
                poll.LennoxHttp = null;
            }
            http?.Dispose();
            // Logout goes over the command connection and is skipped on relink and for S40 units.
            if (logout && !isS40) sendMessage($"/Endpoints/{applicationId}/Logout", null);
        }

        /// <summary>Logs in with applicationId.</summary>
        private bool login(Poll poll)
        {
            onConsole?.Invoke("SOLNOTECLennox: login");
            // Login is a bodiless POST followed by a Registration message; abort is checked
            // between them, and only the Registration result becomes poll.LoggedIn.
            if (!sendMessage($"/Endpoints/{applicationId}/Login", null)) return false;
            if (poll.Abort.WaitOne(0)) return false;
            JObject reg = new JObject
            {
                ["msgType"] = "Registration",
                ["senderId"] = applicationId,
                ["messageId"] = Guid.NewGuid().ToString(),
                ["timestamp"] = "0001-01-01T00:00:00.000Z",
                ["data"] = new JObject
                {
                    ["version"] = "1.0"
                }
            };
            return sendMessage("/Messages", reg.ToString(Formatting.None));
        }

        /// <summary>Do POST using string content.</summary>
        private bool sendMessage(string URL, string json)
        {
            onConsole?.Invoke($"SOLNOTECLennox: sendMessage, URL = {URL}, json = {json}");
            lock (mHttpLock)
            {
                var http = mHttp;
                if (http == null) return false;
                // A null body sends an empty-string request; any other body is posted. Unanswered
                // and failed requests both return false and are only logged differently.
                if (json == null) http.sendString("", URL, null, null, "application/json");
                else http.postString(URL, json, null, "application/json");
                if (!http.Answered) onConsole?.Invoke($"SOLNOTECLennox: sendMessage, URL = {URL} did not answer, reason {http.NoAnswerReason}");
                else if (!http.Succeeded) onConsole?.Invoke($"SOLNOTECLennox: sendMessage, URL = {URL} failed, status {http.Status}");
                return http.Succeeded;
            }
        }

        /// <summary>Monitor connection loop.</summary>
        private void Loop(Poll poll)
        {
            onConsole?.Invoke("SOLNOTECLennox: Loop");
            // Consecutive failures; reset only by a successful poll and used by delayError for
            // backoff and going offline.
            int noresponse = 0;
            while (!poll.Abort.WaitOne(0))
            {
                try
                {
                    if (!poll.LoggedIn)
                    {
                        // After each attempt LoginTry is stamped and Confirmed cleared, so the 15
                        // second confirmation window below restarts from this login.
                        poll.LoggedIn = login(poll);
                        poll.LoginTry = DateTime.UtcNow;
                        poll.Confirmed = false;
                        if (poll.Abort.WaitOne(0)) break; // check for quick abort
                        if (!poll.LoggedIn)
                        {
                            if (delayError(poll, ++noresponse)) break;
                            continue;
                        }
                    }
                    SOLNOTECHttp http;
                    lock (mLock)
                    {
                        if (poll.Abort.WaitOne(0)) break; // lock can take some time if something is getting processed, so double check for abort after lock
                        // Built once per poll with a 25 timeout argument; after abortPoll it is
                        // null, but the Abort check above ends the loop first.
                        if (poll.LennoxHttp == null)
                        {
                            poll.LennoxHttp = new SOLNOTECHttp(false, true) { onConsole = onConsole, onException = onException };
                            poll.LennoxHttp.Link(poll.LennoxAddress, 25, "application/json"); // link connection (but no connection open)
                        }
                        http = poll.LennoxHttp;
                    }
                    DateTime start = DateTime.UtcNow;
                    // The controller may hold this request for up to cLongPoll seconds before
                    // answering.
                    string response = http.getString($"/Messages?applicationId={applicationId}&timeout={cLongPoll}", 1); // set minute timeout
                    if (poll.Abort.WaitOne(0)) break; // check for quick abort
                    if (http.Succeeded)
                    {
                        noresponse = 0;
                        setOnline(true);
                        // True only for status 200 with a body whose messages array is non-empty;
                        // an empty array is an answer without data.
                        bool processed = (http.Status == 200) && (!string.IsNullOrEmpty(response)) && doCallback(poll, response); // have to process before setting deadline  
                        if (!processed)
                        {
                            // Prevents a tight loop when the controller answers at once with
                            // nothing: a 0.2 s empty reply is followed by a one second abortable
                            // wait.
                            if ((DateTime.UtcNow - start).TotalSeconds < 1) // be sure to wait for a second since for some reason didn't
                                if (poll.Abort.WaitOne(1000)) break; // check for abort
                        }
                        if (processed) poll.Confirmed = true; // only if we get a valid callback do we know we are connected
                        else if (!poll.Confirmed) // use full first time load if no load
                        {
                            // Example: login at t = 0 and only empty replies until t = 15 s mean
                            // the login is treated as not taken and is retried.
                            if ((DateTime.UtcNow - poll.LoginTry).TotalSeconds >= cLongPoll) // allow for max long poll time
                            {
                                onConsole?.Invoke("SOLNOTECLennox: Long poll did not confirm login, trying again");
                                poll.LoggedIn = false; // retry login attempt
                            }
                        }
                    }
                    else
                    {
                        onConsole?.Invoke("SOLNOTECLennox: failed to get response to long poll request : " + (http.Answered ? http.Status.ToString() : http.NoAnswerReason));
                        // The next pass logs in again, after the backoff.
                        poll.LoggedIn = false;
                        if (delayError(poll, ++noresponse)) break; // check for abort for failure
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions after Abort, such as from the connection abortPoll disposed, end
                    // the loop without being reported.
                    if (poll.Abort.WaitOne(0)) break; // check for exception after abort
                    onException?.Invoke("SOLNOTECLennox.Loop", ex);
                    poll.LoggedIn = false;
                    if (delayError(poll, ++noresponse)) break;
                }
            }
            onConsole?.Invoke("SOLNOTECLennox: LoopEnd");
        }

        /// <summary>Sets a delay between sequential retries and does some error handling.</summary>
        private bool delayError(Poll poll, int i)
        {
            onConsole?.Invoke($"SOLNOTECLennox: delayError, {i}");
            // With the default missedTries of 2 the device goes offline at the second straight
            // failure. Waits are 5 s, 10 s, 15 s and so on, capped at 60 s from the twelfth on;
            // true means Abort was set during the wait.
            if (i >= missedTries) setOnline(false);
            return poll.Abort.WaitOne(Math.Min(60, 5 * i) * 1000); // delay increasing by 5 seconds for each occurance (up to a minute between retries)
        }

        /// <summary>Sets the online status of all devices.</summary>
        private void setOnline(bool isOnline)
        {
            onConsole?.Invoke($"SOLNOTECLennox: setOnline, isOnline = {isOnline}");
            // Only real changes go further; zones are flipped under mLock, but only zones already
            // reported (non-empty cache) get an update.
            if (this.isOnline == isOnline) return; // already set so be done
            this.isOnline = isOnline;
            List<LennoxZone> updates = new List<LennoxZone>();
            lock (mLock)
            {
                foreach (LennoxZone zone in mZones.Values)
                {
                    if (zone.isAvailable == isOnline) continue; // no change so skip it
                    zone.isAvailable = isOnline;
                    if (zone.lastReport == string.Empty) continue; // not yet linked so done       
                    zone.lastReport = zone.ToString();
                    updates.Add(zone);
                }
                if (mIsDisposed) return; // aborted dispose
            }
            foreach (LennoxZone zone in updates) updateZone(zone);
        }

        /// <summary>Callback for add.</summary>
        internal void addZone(LennoxZone zone)
        {
            onConsole?.Invoke($"SOLNOTECLennox: addZone, zone = {zone}");
            onAdd?.Invoke(zone);
        }

        /// <summary>Callback for update.</summary>
        internal void updateZone(LennoxZone zone)
        {
            onConsole?.Invoke($"SOLNOTECLennox: updateZone, zone = {zone}");
            onUpdate?.Invoke(zone);
        }

        /// <summary>Brings a zone up to date and reports it.</summary>
        internal void sync(LennoxZone zone)
        {
            onConsole?.Invoke($"SOLNOTECLennox: sync, zoneId = {zone.zoneId}");
            lock (mLock)
            {
                zone.sync(away, singleSetPoint);
                zone.lastReport = zone.ToString();
            }
            updateZone(zone);
        }

        /// <summary>Gets a double and returns default for bad value.</summary>
        internal static double getDouble(JToken jtok, string name, double defaultValue)
        {
            // Missing, null or non-object input gives the default; numbers are used directly and
            // strings parsed invariantly, so "2.5" gives 2.5 and "abc" the default. Callers
            // casting to int truncate.
            JToken token = (jtok as JObject)?[name];
            if (token == null || token.Type == JTokenType.Null) return defaultValue;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return (double)token;
            double result;
            if (!double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return defaultValue;
            return result;
        }

        /// <summary>Gets a string and returns default for bad value.</summary>
        internal static string getString(JToken jtok, string name, string defaultValue)
        {
            JToken token = (jtok as JObject)?[name];
            if (token == null || token.Type == JTokenType.Null) return defaultValue;
            // Floats are formatted invariantly, so 1.5 gives "1.5" in any culture; booleans give
            // "True" or "False", which callers compare case-insensitively.
            if (token.Type == JTokenType.Float) return ((double)token).ToString(CultureInfo.InvariantCulture);
            return token.ToString();
        }

        /// <summary>Process callback data from Lennox controller.</summary>
        private bool doCallback(Poll poll, string sjson)
        {
            onConsole?.Invoke($"SOLNOTECLennox: doCallback, sjson = {sjson.Length}");
            // Invalid JSON throws into Loop's catch, which forces a new login; a failing message
            // is only logged and the rest still run, so true is returned once any messages
            // arrived.
            JArray jarray = JObject.Parse(sjson)["messages"] as JArray;
            if ((jarray == null) || (jarray.Count == 0)) return false;
            foreach (JObject message in jarray.OfType<JObject>())
            {
                try
                {
                    if (message["data"] is JObject data) parseCallback(poll, data);
                }
                catch (Exception ex) { onException?.Invoke($"SOLNOTECLennox: Failed to parse message = {message.ToString(Formatting.None)}", ex); }
            }
            return true;
        }

        /// <summary>Parses response to controller inquiry.</summary>
        private void parseCallback(Poll poll, JObject data)
        {
            onConsole?.Invoke($"SOLNOTECLennox: parseCallback");
            List<LennoxZone> updates = new List<LennoxZone>();
            List<LennoxZone> adds = new List<LennoxZone>();
            lock (mLock)
            {
                if (mIsDisposed || poll.Abort.WaitOne(0)) return; // abort transaction
                // Order matters: parseMessage sets product type, central and zone count that the
                // zone filters below use, and parsePairings creates zones before parseFeatures
                // applies schedule events to them.
                parseMessage(data[cTarget] as JObject);
                parseModules(data["modules"] as JArray);
                parseConnectionDetails(data["connectionDetails"] as JArray);
                parseDevice(data["device"] as JObject);
                parsePairings(data["pairings"] as JArray);
                parseFeatures(data["features"] as JArray);
                foreach (LennoxZone zone in mZones.Values)
                {
                    // Zones that are not ready, not included or without an id are skipped and
                    // their cache is left untouched.
                    if (!zone.isReady || !isZoneIncluded(zone) || !isZoneAddressable(zone)) continue;
                    zone.updateMode(celsius, singleSetPoint);
                    zone.sync(away, singleSetPoint);
                    string report = zone.ToString();
                    // Unreported zones are added here only once mReady is set; before that Link
                    // adds them. An unchanged report raises no update.
                    if (zone.lastReport == string.Empty) // not linked yet
                    {
                        if (!mReady) continue; // leave uncached so Link adds it
                        adds.Add(zone);
                    }
                    else if (report != zone.lastReport) updates.Add(zone);
                    // Caching the latest report makes the next comparison detect only real changes.
                    zone.lastReport = report;
                }
                // Lets Link stop waiting only when device data arrived and at least one included,
                // ready zone has its own id.
                if (mDeviceData && mZones.Values.Any(hasPairing)) poll.FirstTry.Set(); // only valid after device data and pairings
            }
            foreach (LennoxZone zone in adds) addZone(zone);
            foreach (LennoxZone zone in updates) updateZone(zone);
        }

        /// <summary>Return true if a serial number or unit count is greater than zero.</summary>
        private bool isZoneAddressable(LennoxZone zone)
        {
            onConsole?.Invoke($"SOLNOTECLennox: isZoneAddressable, zoneId = {zone.zoneId}");
            // A zone with its own id is accepted as is; otherwise the controller serial, then the
            // S40 number, then for S40 after the first Link the Address becomes the zone id,
            // stamped onto the zone with Model.
            if (!string.IsNullOrEmpty(zone.ID)) return true;
            string id = ((SerialNumber != string.Empty) ? SerialNumber : (isS40 ? mS40Number : string.Empty));
            if (id == string.Empty && isS40 && mReady) id = Address;
            if (id == string.Empty) return false;
            zone.init(id, Model);
            return true;
        }

        /// <summary>Returns true if a this is a zone to link.</summary>
        private bool isZoneIncluded(LennoxZone zone)
        {
            // Example: mZoneCount 2 includes zones 0 and 1; a central device includes only zone 0;
            // a count of 0 includes every paired zone.
            if (zone.zoneId == 0) return true; // zone 0 is always linked
            if (central) return false; // indicates a central device, so don't link indoor devices
            return (mZoneCount == 0) || (zone.zoneId < mZoneCount); // link up to defined zones or if none, anything you find
        }

        /// <summary>Parses response to controller inquiry.</summary>
        private void parseMessage(JObject message)
        {
            onConsole?.Invoke($"SOLNOTECLennox: parseMessage");
            if (message == null) return;
            JObject messages = message["messages"] as JObject;
            if (messages != null)
            {
                // Current values serve as defaults, so fields missing from a message keep their
                // last value; any preference other than "Celsius" means Fahrenheit.
                setName(getString(messages, "name", Name));
                setCelsius(string.Equals(getString(messages, "tempStandardPreference", celsius ? "Celsius" : "Fahrenheit"), "Celsius", StringComparison.OrdinalIgnoreCase));
                JObject compatibility = messages["compatibility"] as JObject;
                if (compatibility != null)
                {
                    setProductType(getString(compatibility, "productType", productType));
                    // Example: product type "S40" gives Model "LS40".
                    if (productType != string.Empty) Model = "L" + productType;
                }
                mDeviceData = true;
            }
            JObject hvac = message["hvacPreferences"] as JObject;
            if (hvac != null)
            {
                string setBackType = getString(hvac, "setBackType", string.Empty);
                // An empty or missing setBackType keeps the previous central value; any other
                // value than "Smart" clears it.
                if (setBackType != string.Empty) setCentral(string.Equals(setBackType, "Smart", StringComparison.OrdinalIgnoreCase));
                // A fractional count is truncated by the int cast.
                mZoneCount = (int)getDouble(hvac, "numberOfZones", mZoneCount);
            }
        }

        /// <summary>Parses response to controller inquiry.</summary>
        private void parseModules(JArray jarray)
        {
            onConsole?.Invoke("SOLNOTECLennox: parseModules");
            if (jarray == null) return;
            foreach (JObject jdata in jarray.OfType<JObject>())
            {
                JObject fas = jdata["fas"] as JObject;
                if (fas == null) continue;       
                // Only module blocks whose status code is exactly 500 are read.
                if ((int)getDouble(fas, "statusCode", 0) != 500) continue;
                JArray jvalues = fas["fasData"] as JArray ?? new JArray();
                foreach(JObject jvalue in jvalues.OfType<JObject>())
                {
                    JObject value = jvalue["parameters"] as JObject;
                    JArray jitems = value?["values"] as JArray;
                    if ((jitems == null) || (jitems.Count == 0)) continue;
                    // Only the first entry of each parameter's values is used.
                    string sitem = getString(jitems[0], "value", string.Empty);
                    switch ((int)getDouble(value, "paramAbbr", 0))
                    {
                        case 9: // retrieve serial number
                            if (sitem != string.Empty) SerialNumber = sitem;
                            break;
                        case 11: // retrieve firmware
                            if (sitem != string.Empty) FirmwareVersion = sitem;
                            break;
                    }
                }
            }
        }

        /// <summary>Parses connection details.</summary>
        private void parseConnectionDetails(JArray jarray)
        {
            onConsole?.Invoke("SOLNOTECLennox: parseConnectionDetails");
            if (jarray == null) return;
            foreach (JObject jitem in jarray.OfType<JObject>())
            {
                JObject data = jitem["data"] as JObject;
                if (data == null) continue;
                // Only type 0 items are searched for the S40 number, yet groups are read from
                // every item that has data.
                if ((int)getDouble(jitem, "type", -1) == 0) // controller discovered
                {
                    foreach (JObject jdata in (data["controllers"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        JObject from = jdata["from"] as JObject;
                        JArray value = from?["values"] as JArray;
                        if ((value == null) || (value.Count == 0)) continue;
                        if ((int)getDouble(from, "paramAbbr", 0) != 9) continue;
                        string number = getString(value[0], "value", string.Empty);
                        if (number != string.Empty) mS40Number = number;
                    }
                }
                foreach (JObject group in (data["groups"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    JObject value = group["value"] as JObject;
                    if (value == null) continue;
                    switch ((int)getDouble(value, "paramAbbr", 0))
                    {
                        case 104:
                            setDeadbandF(getDouble(value, "value", deadbandF));
                            // The Celsius deadband is the Fahrenheit one scaled by 5/9 and rounded
                            // to the nearest half degree: 3.0 F gives 1.667, doubled 3.33, rounded
                            // 3, halved 1.5.
                            setDeadbandC(Math.Round(deadbandF * 5 / 9 * 2, MidpointRounding.AwayFromZero) / 2);
                            break;
                        case 525: 
                            // A missing value also yields true, since the default equals the
                            // compared string.
                            setSingleSetPoint(getString(value, "value", "SmartAway") == "SmartAway");
                            break;
                    }
                }
            }
        }

        /// <summary>Parses device properties.</summary>
        private void parseDevice(JObject device)
        {
            onConsole?.Invoke("SOLNOTECLennox: parseDevice");
            if (device == null) return;
            // Manual away changes only when enabled is present; a boolean token reads as "True" or
            // "False".
            if (device["enabled"] != null) setManualAway(string.Equals(getString(device, "enabled", "false"), "True", StringComparison.OrdinalIgnoreCase));
            JObject features = device["features"] as JObject;
            if ((features?["mAway"] is JObject) && (features["mAway"]["enabled"] != null))
                mSmartActive = string.Equals(getString(features["mAway"], "enabled", "false"), "True", StringComparison.OrdinalIgnoreCase);
            if ((features?["features"] is JObject) && (features["features"]["featureName"] != null))
                mSmartFeature = getString(features["features"], "featureName", string.Empty);
            // Smart away needs the cached active flag and one of the two cached feature names at
            // once, so it can follow from two separate messages.
            setSmartAway(mSmartActive && ((mSmartFeature == "setBackSensing") || (mSmartFeature == "setBackNoSensing")));
        }

        /// <summary>Parses device pairings.</summary>
        private void parsePairings(JArray jarray)
        {
            onConsole?.Invoke("SOLNOTECLennox: parsePairings");
            if (jarray == null) return;         
            foreach (JObject pairing in jarray.OfType<JObject>())
            {
                int zone = (int)getDouble(pairing, "id", -1);
                // Pairing ids outside 0 to cMaxZones - 1 are ignored; an existing zone is reused,
                // so repeated pairings only refresh it.
                if ((zone < 0) || (zone >= cMaxZones)) continue;
                LennoxZone lennox;
                if (!mZones.TryGetValue(zone, out lennox))
                {
                    lennox = new LennoxZone(this, zone) { onConsole = onConsole, onException = onException };
                    mZones[zone] = lennox;
                }
                lennox.updateConfig(pairing);
            }
        }

        /// <summary>Parses feature status.</summary>
        private void parseFeatures(JArray jarray)
        {
            onConsole?.Invoke("SOLNOTECLennox: parseFeatures");
            if (jarray == null) return;
            foreach (JObject jfeature in jarray.OfType<JObject>())
            {
                int feature = (int)getDouble(jfeature, "id", -1);
                LennoxZone lennox;
                // A feature id is a zone's manual program id, so id 17 updates zone 1; only manual
                // zones take the event of the queue entry marked current.
                if (!mZones.TryGetValue(feature - LennoxZone.cManualBase, out lennox) || !lennox.isManual) continue;
                JArray jqueue = jfeature["scheduleStatus"]?["entryQueue"] as JArray;
                JObject current = jqueue?.OfType<JObject>().FirstOrDefault(queue => queue["isCurrent"]?.Value<bool>() == true);
                if (current?["event"] is JObject jevent) lennox.updateSetPoints(jevent);
            }
        }

        #endregion

        #region Action routines

        /// <summary>Do HTTP post action.</summary>
        internal bool doHttpPost(JObject data)
        {
            onConsole?.Invoke("SOLNOTECLennox: doHttpPost");
            try
            {
                // Same envelope as the login Registration message, with the given data as payload.
                string json = new JObject
                {
                    ["msgType"] = "Photon",
                    ["senderId"] = applicationId,
                    ["messageId"] = Guid.NewGuid().ToString(),
                    ["timestamp"] = "0001-01-01T00:00:00.000Z",
                    ["data"] = data
                }.ToString(Formatting.None);
                onConsole?.Invoke("SOLNOTECLennox: doHttpPost, json = " + json);
                string error = null;
                lock (mHttpLock)
                {
                    var http = mHttp;
                    if (http == null) return false;
                    string response = http.postString("/Messages/Send", json, null, "application/json");
                    if (!http.Answered) onConsole?.Invoke("SOLNOTECLennox: doHttpPost did not answer, reason " + http.NoAnswerReason);
                    else if (!http.Succeeded) error = $"SOLNOTECLennox: {Name} post failed, status {http.Status}";
                    else
                    {
                        // An empty response, or one without a code, counts as accepted; any code
                        // other than 1 is a rejection.
                        if ((string.IsNullOrEmpty(response) ? 1 : (int)getDouble(JObject.Parse(response), "code", 1)) == 1) return true;
                        error = Name + " post rejected, response = " + response;
                    }
                }
                // The error is raised after leaving mHttpLock so a handler cannot hold up other
                // requests.
                if (error != null) onError?.Invoke(error);
            }
            catch (Exception ex) { onException?.Invoke("SOLNOTECLennox: doHttpPost", ex); }
            return false;
        }

        /// <summary>Do system away.</summary>
        public bool setAway(bool on)
        {
            onConsole?.Invoke($"SOLNOTECLennox: setAway, on = {on}");
            // manualAway is not changed here; it follows the next device message parsed by
            // parseDevice.
            return doHttpPost(new JObject { ["device"] = new JObject { ["enabled"] = on } });
        }

        /// <summary>Return true if this is a zone to link up.</summary>
        private bool isToLink(LennoxZone zone) { return zone.isReady && isZoneIncluded(zone) && isZoneAddressable(zone); }
        
        /// <summary>Return true if this zone is paired.</summary>
        private bool hasPairing(LennoxZone zone) { return zone.isReady && isZoneIncluded(zone) && !string.IsNullOrEmpty(zone.ID); }
        #endregion

        /// <summary>Poll loop state.</summary>
        private sealed class Poll
        {
            /// <summary>
            /// Used only by Loop; created lazily there and detached by abortPoll.
            /// </summary>
            public SOLNOTECHttp LennoxHttp;
            /// <summary>
            /// LoggedIn, LoginTry and Confirmed are read and written only by the poll thread.
            /// </summary>
            public bool LoggedIn;
            public DateTime LoginTry;
            public bool Confirmed;
            /// <summary>
            /// Set once by abortPoll and never reset, so a Poll is not reused after abort.
            /// </summary>
            public readonly ManualResetEvent Abort = new ManualResetEvent(false);
            /// <summary>
            /// Set by parseCallback and waited on by Link for up to firstSeconds.
            /// </summary>
            public readonly ManualResetEvent FirstTry = new ManualResetEvent(false);
            public string LennoxAddress = String.Empty;
        }
    }
}
