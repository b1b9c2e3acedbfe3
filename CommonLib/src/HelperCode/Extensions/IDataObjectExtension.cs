using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace CommonLib.HelperCode.Extensions
{
    public static class IDataObjectExtension
    {
        // Iterate all the data and return the objects of required type.
        public static IEnumerable<T> GetAll<T>(this IDataObject Data)
        {
            // Formats are tried in the order the data object reports them, so one object offered
            // under several formats can be yielded more than once.
            foreach (var format in Data.GetFormats())
            {
                // We need to get them one by one, because
                // GetData doesn't work nice with multiple formats.
                var data = Data.GetData(format);
                if (data is T typedValue) // Can return the data direct.
                {
                    yield return typedValue;
                }
                else // Check if it's some typed collection.
                {
                    // Only collections of reference types match IEnumerable<object>; a string also
                    // matches and its chars are then checked one by one.
                    var collection = Data.GetData(format) as IEnumerable<object>;
                    if (collection != null)
                    {
                        // Check all items to find objects of required type.
                        foreach (var item in collection)
                        {
                            // Mixed collections are allowed: only the items of type T are yielded.
                            if (item is T typedItem)
                                // Don't yield items that don't match the required type.
                                yield return typedItem;
                        }
                    }
                }
            }
        }
    }
}
