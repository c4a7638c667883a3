/*
 * A button list whose buttons are interlocked: one mode is the current selection at a time, and
 * selecting another replaces it.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension {

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList {

        public CPLLCSDKExtensionUIListInterlock (ICPLLCOwner owner, string coverType, int size, string item, int number) : base (owner, coverType, size, item, number) {}

        /// <summary>The current selection; null until a mode is set.</summary>
        public string Current { get; private set; }

        /// <summary>Makes mode the one current selection.</summary>
        public void setMode (string mode) { Current = mode; }
    }

} // SOLNOTEC.SDK.Extension
