using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A UI list of buttons: its owner, its look, its size, and the item and number of its buttons.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner owner;
        protected readonly string coverType;
        protected readonly int size;
        protected readonly string item;
        protected readonly int number;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int size, string item, int number)
        {
            this.owner     = owner;
            this.coverType = coverType;
            this.size      = size;
            this.item      = item;
            this.number    = number;
        }
    }
}
