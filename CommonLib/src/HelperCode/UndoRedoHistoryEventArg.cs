using CommonLib.HelperCode;
using System.Xml.Serialization;

namespace CommonLib.HelperCode
{
    public enum UndoRedoHistoryEventArg
    {
        Init,
        /// <summary>
        /// Views showing the list must refresh even though the current item is unchanged.
        /// </summary>
        ListChangedButCurrentIsSame,// list is different
        CurrentChanged,
        CurrentPropertyChanged// even though current did not change, you will need to update all views that use the Current object
    }
}
