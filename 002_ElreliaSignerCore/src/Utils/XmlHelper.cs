/*
 * Saves objects as XML files with XmlSerializer, reads them back, and deletes them. Each file name
 * is joined directly onto a base path: the current data path for saving, loading and deleting, and
 * the older path for the _Old reader. A missing file reads as default(T), which is null for
 * reference types.
 */
namespace Elrelia.Signer.Core.Utils
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;
    using System.IO;

    public class XmlHelper
    {
        public static void SetXMLForObject(object o, string filename)
        {
            TextWriter textWriter;
            XmlSerializer xmlSerializer;
            xmlSerializer = new XmlSerializer(o.GetType());
            // The name is appended straight after APP_DATA_PATH, so it must carry its own
            // separator if needed. An existing file is overwritten; the writer is closed even when
            // serialization throws.
            textWriter = new StreamWriter(Constants.APP_DATA_PATH + filename);
            try
            {
                xmlSerializer.Serialize(textWriter, o);
            }
            finally
            {
                textWriter.Close();
            }
        }

        /// <summary>
        /// The cast to T throws if the object deserialized for objectType is not assignable to T,
        /// so objectType should be T or a type derived from it.
        /// </summary>
        public static T GetObjectfromXML<T>(Type objectType, string filename)
        {
            if (!File.Exists(Constants.APP_DATA_PATH + filename))
                return default(T);

            XmlSerializer xmlSerializer = new XmlSerializer(objectType);
            XmlTextReader xmlTextReader = new XmlTextReader(Constants.APP_DATA_PATH + filename);
            // Clearing the resolver stops the reader from fetching external resources, such as
            // DTDs, that the file refers to.
            xmlTextReader.XmlResolver = null;
            T temp = (T)xmlSerializer.Deserialize(xmlTextReader);
            xmlTextReader.Close();
            return temp;
        }

        public static T GetObjectFromXML_Old<T>(Type objectType, string filename)
        {
            if (!File.Exists(Constants.OLD_APP_DATA_PATH + filename))
                return default(T);

            XmlSerializer xmlSerializer = new XmlSerializer(objectType);
            XmlTextReader xmlTextReader = new XmlTextReader(Constants.OLD_APP_DATA_PATH + filename);
            xmlTextReader.XmlResolver = null;
            T temp = (T)xmlSerializer.Deserialize(xmlTextReader);
            xmlTextReader.Close();
            return temp;
        }

        public static void DeleteXMLObject(string filename)
        {
            if (!File.Exists(Constants.APP_DATA_PATH + filename)) return;
            File.Delete(Constants.APP_DATA_PATH + filename);
        }
    }
}
