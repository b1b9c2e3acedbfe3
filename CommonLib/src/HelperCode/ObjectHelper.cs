using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace CommonLib.HelperCode
{
    public static class ObjectHelper
    {
        /// <summary>
        /// A deep copy made by a binary serialization round trip, so the type (and everything it
        /// holds) must be [Serializable]. Null gives the default value.
        /// </summary>
        public static T DeepCopyBySerializing<T>(T source)
        {
            if (source == null)
            {
                return default;
            }
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
