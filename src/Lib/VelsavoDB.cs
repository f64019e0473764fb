using System;
using System.IO;

namespace Velsavo.Lib.DB
{
    /// <summary>
    /// The local store: a folder beside the exe with one file per key.
    /// </summary>
    public static class VelsavoDB
    {
        public static string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db");
        public static string token = Read("token");

        public static void Write(string key, string value)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, key), value);
        }

        public static string Read(string key)
        {
            string path = Path.Combine(folder, key);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }
}
