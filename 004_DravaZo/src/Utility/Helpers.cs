using System.IO;
using JsonSerializer_NewtonSoft = Newtonsoft.Json.JsonSerializer;
using Newtonsoft.Json;
using System.Runtime.Serialization.Formatters.Binary;

namespace DravaZo.Utility
{
    public static partial class Helpers
    {
        public static object Deserialize(string filename)
        {
            using (Stream stream = File.Open(filename, FileMode.Open))
            {
                BinaryFormatter bFormatter = new BinaryFormatter();
                return bFormatter.Deserialize(stream);
            }
        }

        public static void SerializeNewtonSoftJSON(string filename, object objectToSerialize)
        {
            MemoryStream stream1 = new MemoryStream();
            using (StreamWriter streamwriter = new StreamWriter(stream1))
            {
                using (Newtonsoft.Json.JsonWriter jsonwriter = new Newtonsoft.Json.JsonTextWriter(streamwriter))
                {
                    new JsonSerializer_NewtonSoft().Serialize(jsonwriter, objectToSerialize);
                }
            }

            using (Stream stream = File.Open(filename, FileMode.Create))
            {
                var bytes = stream1.ToArray();

                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public static T DeserializeNewtonSoftJSON<T>(string filename)
        {
            using (Stream stream = File.Open(filename, FileMode.Open))
            {
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    using (JsonReader jsonReader = new Newtonsoft.Json.JsonTextReader(streamReader))
                    {
                        var returnval = new JsonSerializer_NewtonSoft().Deserialize<T>(jsonReader);
                        return returnval;
                    }
                }
            }
        }
    }
}
