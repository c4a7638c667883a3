/*
 * A device that shows a list of buttons for its owner. The list is created once, in the
 * constructor, through newList, which a derived device overrides to use another kind of list.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device {

    public class CPLLCSDKDeviceButtonList {

        private readonly ICPLLCOwner mOwner;
        private readonly SOLNOTECListButtonsDevice mDevice;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole;

        public CPLLCSDKDeviceButtonList (ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) {
            mOwner = owner;
            mDevice = device;
            _list = newList (item, number);
        }

        /// <summary>Creates the list of number buttons named after item.</summary>
        protected virtual CPLLCSDKExtensionUIButtonList newList (string item, int number) {
            return new CPLLCSDKExtensionUIButtonList (owner (), device ().coverType, 100, item, number);
        }

        /// <summary>The device description the list is drawn from.</summary>
        protected SOLNOTECListButtonsDevice device () { return mDevice; }

        /// <summary>The owner.</summary>
        protected ICPLLCOwner owner () { return mOwner; }
    }

} // SOLNOTEC.SDK.Device
