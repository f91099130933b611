/*
 * Pairs a list-buttons device with the UI button list that shows it. The constructor stores the
 * owner and device, then builds the list through the virtual newList. newList passes the owner,
 * the device's coverType, a size of 100, and the item and number.
 */
using System;

using SOLNOTEC.BaseClass;
using Ext = SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A list-buttons device and the UI list that shows its buttons.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected Ext.CPLLCSDKExtensionUIButtonList _list;

        private readonly ICPLLCOwner apOwner;
        private readonly SOLNOTECListButtonsDevice apDevice;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            apOwner  = owner;
            apDevice = device;
            // An override of newList runs before a subclass's own constructor body; the owner and
            // device are already set because they are assigned first.
            _list    = newList(item, number);
        }

        protected virtual Ext.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new Ext.CPLLCSDKExtensionUIButtonList(esj(), esk().coverType, 100, item, number);
        }

        protected SOLNOTECBaseDevice bcd() { return apDevice; }
        protected ICPLLCOwner esj() { return apOwner; }
        protected SOLNOTECListButtonsDevice esk() { return apDevice; }
    }
}
