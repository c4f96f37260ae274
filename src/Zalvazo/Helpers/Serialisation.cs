/*
 * Turns objects into BinaryFormatter bytes in a MemoryStream and back, and converts such streams
 * to and from base64 strings. The two base64 helpers chain these steps, and failures during
 * serialisation or deserialisation come back as null or default(T).
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zalvazo.Helpers {
    /// <summary>
    /// Provides helper functions for handling object serialisation and deserialisation 
    /// </summary>
    internal static class Serialisation {
        public static MemoryStream SerializeToMemoryStream<T>(T objectToSerialise) {
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();

            try {
                binaryFormatter.Serialize(ms, objectToSerialise);
                // Rewound so ConvertMemoryStreamToBase64, which reads from the current position,
                // gets all bytes.
                ms.Position = 0;
                return ms;
            } catch {
                ms.Close();
                return null;
            }
        }

        public static T DeserializeMemoryStream<T>(MemoryStream memoryStreamToDeserialise) {
            BinaryFormatter binaryFormatter = new BinaryFormatter();

            try {
                memoryStreamToDeserialise.Position = 0;

                T result = (T)binaryFormatter.Deserialize(memoryStreamToDeserialise);

                // The stream is closed only on success; after a failure it is left open.
                memoryStreamToDeserialise.Close();
                return result;
            } catch {
                return default(T);
            }
        }

        public static MemoryStream ConvertBase64ToMemoryStream(string base64DataString) {
            // Not guarded: an invalid base64 string throws FormatException to the caller,
            // including from DeserializeBase64StringToObject.
            MemoryStream dataStream = new MemoryStream(Convert.FromBase64String(base64DataString));
            return dataStream;
        }

        public static string ConvertMemoryStreamToBase64(MemoryStream memoryStream) {
            try {
                byte[] streamBytes = new byte[memoryStream.Length];
                // Reads from the current position, so callers must rewind the stream first; the
                // stream is closed afterwards.
                memoryStream.Read(streamBytes, 0, streamBytes.Length);
                memoryStream.Close();

                return Convert.ToBase64String(streamBytes);
            } catch {
                return null;
            }
        }

        public static T DeserializeBase64StringToObject<T>(string base64DataString) {
            return DeserializeMemoryStream<T>(ConvertBase64ToMemoryStream(base64DataString));
        }

        public static string SerializeObjectAsBase64String<t>(t objectToSerialise) {
            // If serialisation fails, the null stream makes the conversion throw, which its catch
            // turns into a null result.
            return ConvertMemoryStreamToBase64(SerializeToMemoryStream<t>(objectToSerialise));
        }
    }
}
