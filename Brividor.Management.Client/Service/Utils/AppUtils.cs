/*
 * Static helpers that read an object from an XML file, or write one to a file, with XmlSerializer.
 */
using System;
using System.Xml.Serialization;

namespace Brividor.Management.Client.Service.Utils
{
    public class AppUtils
    {
        public static string SERVICE_SECRET_FILENAME = "secret.key";

        /// <summary>
        /// Returns object, so callers cast to toType; a missing path throws FileNotFoundException
        /// before any serializer is built.
        /// </summary>
        public static object XMLDeserialize(String path, Type toType)
        {
            if(toType == null)
            {
                throw new ArgumentNullException("toType");
            }

            if(!System.IO.File.Exists(path))
            {
                throw new System.IO.FileNotFoundException();
            }
            System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer(toType);
            Object res;
            using (var fStream = System.IO.File.OpenRead(path))
            {
                res = serializer.Deserialize(fStream);
            }
            return res;
        }

        public static void XMLSerialize(Object data, String path)
        {
            if(data == null)
            {
                throw new ArgumentNullException("data");
            }

            if(String.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("path");
            }

            // The serializer is built from the runtime type, so a derived object writes its own
            // members; FileMode.Create truncates an existing file before writing.
            System.Xml.Serialization.XmlSerializer serializer = new XmlSerializer(data.GetType());
            using(var fStream = System.IO.File.Open(path, System.IO.FileMode.Create))
            {
                serializer.Serialize(fStream, data);
            }
        }
    }
}
