/*
 * Overrides list creation so that _list holds an interlock list, then exposes that list's current
 * selection and mode switching, writing a console message through onConsole for each action when a
 * handler is attached.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device {

    #region ListInterlock

    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList {


        #region Construct

        public CPLLCSDKDeviceListInterlock (ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base (owner, device, item, number) {}
    
        #endregion

        #region Aktion

        /// <summary>
        /// We just need a different kind of list so we can easily implement the interlock-mode. 
        /// We reimplement the list to have direct access to the methods of the extension
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList (string item, int number) { 
            onConsole?.Invoke (string.Format (ap.lg(-1622184938), device ().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock (owner (), device ().coverType, 100, item, number);
        }

        /// <summary>
        /// Falls back to an empty string when _list is not an interlock list or its Current is
        /// null, so callers never receive null.
        /// </summary>
        public string Current { get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; } }

        public void setMode (string mode) { 
            // When _list is not an interlock list, the message is still written but the mode
            // change is skipped without error.
            onConsole?.Invoke (ap.lg(-1622184881) + device ().Name + ap.lg(-1622150611) + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode (mode);
        }

    #endregion
    }

    #endregion 
   


} // SOLNOTEC.SDK.Device  
