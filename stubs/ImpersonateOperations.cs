// Stand-in for file operations run under another Windows account. A Windows logon does not
// exist here, so this lists and copies for real under the process account; user and password
// are not used.
using System;
using System.IO;

namespace TORLATIX
{
    public static class ImpersonateOperations
    {
        public static string[] DirectoryGetFiles(string path, string user, string pw)
        {
            return Directory.GetFiles(path);
        }

        /// <summary>
        /// Returns an empty string when it copied, else the error's message.
        /// </summary>
        public static string Copy(string source, string destination, bool overwrite, string user, string pw)
        {
            try
            {
                File.Copy(source, destination, overwrite);
                return string.Empty;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
