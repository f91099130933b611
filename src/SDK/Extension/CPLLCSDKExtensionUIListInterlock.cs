using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list where one mode at a time is selected.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number)
            : base(owner, coverType, size, item, number) { }

        /// <summary>
        /// The selected mode, null when none is.
        /// </summary>
        public string Current { get; private set; }

        public void setMode(string mode) { Current = mode; }
    }
}
