using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace ePlanner.JobShop
{
    public static class DeepCloneExtension
    {
        /// <summary>
        /// Copies the whole object graph, references between its objects included.
        /// </summary>
        public static T DeepClone<T>(this T source)
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
