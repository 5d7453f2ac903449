using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Lorsalio.Core
{
    /// <summary>
    /// JSON through DataContractJsonSerializer, so the [DataContract] / [DataMember(Name = …)]
    /// attributes of the app's types define the field names.
    /// </summary>
    public static class Json
    {
        public static T Deserialize<T>(Stream stream)
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static T Deserialize<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return Deserialize<T>(stream);
            }
        }

        public static void Serialize<T>(Stream stream, T value)
        {
            new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
        }
    }
}
