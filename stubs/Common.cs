// Stand-in for the maker's file tools, on System.IO and System.Security.Cryptography.
using System.IO;
using System.Security.Cryptography;

namespace Common
{
    public static class XFileTools
    {
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static void Delete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    public static class XFolderTools
    {
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static void DeleteDirectory(string path, bool recursive)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive);
        }
    }

    public static class XStringTools
    {
        /// <summary>The MD5 of the bytes as lowercase hex.</summary>
        public static string ToMD5(byte[] bytes)
        {
            return System.Convert.ToHexStringLower(MD5.HashData(bytes));
        }
    }
}
