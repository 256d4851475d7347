// Stand-in for the maker's Xmas11.Tool library: logging and deep copies.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Xmas11.Tool
{
    public static class LogClass
    {
        private static readonly object _lock = new object();

        public static void WriteLog(string message)
        {
            Append("Write", message);
        }

        public static void RuningLog(string message)
        {
            Append("Runing", message);
        }

        /// <summary>
        /// Appends a timestamped line to Log/yyyyMMdd_kind.log beside the program.
        /// </summary>
        private static void Append(string kind, string message)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            lock (_lock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + "_" + kind + ".log"), DateTime.Now.ToString("HH:mm:ss.fff ") + message + Environment.NewLine);
            }
        }
    }

    public static class ObjeckEX
    {
        /// <summary>
        /// A deep copy of a [Serializable] object graph.
        /// </summary>
        public static T Clone<T>(T source)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, source);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
