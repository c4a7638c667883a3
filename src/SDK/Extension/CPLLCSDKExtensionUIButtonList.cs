/*
 * A list of buttons shown for an owner. Drawing the buttons is the host program's part; the list
 * itself keeps no state.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension {

    public class CPLLCSDKExtensionUIButtonList {

        public CPLLCSDKExtensionUIButtonList (ICPLLCOwner owner, string coverType, int size, string item, int number) {}
    }

} // SOLNOTEC.SDK.Extension
