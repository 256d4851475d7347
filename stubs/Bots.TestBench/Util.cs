// Stand-in for the maker's utility library (Bots.TestBench.Util and Bots.TestBench.Util.IO).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Bots.TestBench.Util
{
    public static class XmlSerializeUtil
    {
        public static void XmlSerializeToFile(object obj, string path, Encoding encoding)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (StreamWriter writer = new StreamWriter(path, false, encoding))
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            }
        }

        public static T XmlDeserializeFromFile<T>(string path, Encoding encoding)
        {
            using (StreamReader reader = new StreamReader(path, encoding))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}

namespace Bots.TestBench.Util.IO
{
    public static class FileHelper
    {
        /// <summary>
        /// The files in dir matching pattern; empty when the folder is missing.
        /// </summary>
        public static List<string> GetFiles(string dir, string pattern)
        {
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern).ToList() : new List<string>();
        }
    }
}
