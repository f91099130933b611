/*
 * Specializes a button-list device so its list holds interlock buttons: newList builds that list,
 * and Current and setMode read from and forward to it.
 */
using SOLNOTEC.BaseClass;
using Ext = SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(
            ICPLLCOwner owner,
            SOLNOTECListButtonsDevice device,
            string item,
            int number = 10
        ) : base(owner, device, item, number) { }

        /// <summary>
        /// Decides the concrete list type, reporting the item and count through onConsole, if one
        /// is set, before building the list.
        /// </summary>
        protected override Ext.CPLLCSDKExtensionUIButtonList newList(
            string item,
            int number
        ) {
            onConsole?.Invoke($"{bcd().Name}: New [{item}] LIST of {number} interlock buttons.");
            return new Ext.CPLLCSDKExtensionUIListInterlock(
                esj(), esk().coverType, 100, item, number
            );
        }

        /// <summary>
        /// Gives an empty string, not null, when _list is missing or is not an interlock list.
        /// </summary>
        public string Current =>
          (_list as Ext.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// The request is logged even when _list is not an interlock list, in which case the mode
        /// is then ignored.
        /// </summary>
        public void setMode(string mode) {
            onConsole?.Invoke($"{bcd().Name}: Setting mode as [{mode}]");
            (_list as Ext.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
