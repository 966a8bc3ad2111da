using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
namespace TORLATIX.ValvaRia.RM
{
    using System.IO;
    using System.Net;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    
    /// <summary>
    /// Static helpers for moving files over FTP or to local and network paths, and for sending
    /// mail. Failures are written to the event log under the source "RMHelper".
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class RMHelper
    {
        /// <summary>
        /// Ermittelt die Dateiliste vom Server oder aus dem lokalen Pfad
        /// </summary>
        /// <param name="server">Serveradresse</param>
        /// <param name="user">Benutzer / oder Leer</param>
        /// <param name="pw">Passwort / oder Leer</param>
        /// <param name="extension">Erweiterung</param>
        /// <returns>Dateiliste</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> GetFileList(string server, string user, string pw, string extension)
        {
            List<string> result = new List<string>();
            try
            {
                // Each FTP listing line is split on spaces into at most nine fields, as in a Unix
                // listing, and the last field, the rest of the line, is taken as the file name.
                string[] elements = new[] {" "};
                if (server.Contains("ftp://"))
                {
                    // Request
                    FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(server);

                    // Listet steht im Detailmodus
                    ftpRequest.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                    // Credentials are always set, even when user and pw are empty.
                    ftpRequest.Credentials = new NetworkCredential(user, pw);

                    // Antwort des Servers laden
                    using (FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse())
                    {
                        // Strom laden
                        using (Stream stream = response.GetResponseStream())
                        {
                           // The directory listing may hold lines in any format.
                           if (stream != null)
                           {
                                using (StreamReader dirList = new StreamReader(stream, true))
                                {
                                    while (!dirList.EndOfStream)
                                    {
                                        string line = dirList.ReadLine();
                                        // An empty or blank line has no parts after the split and is skipped.
                                        if (!string.IsNullOrWhiteSpace(line))
                                        {
                                            string[] parts = line.Split(elements, 9, StringSplitOptions.RemoveEmptyEntries);
                                            string fileName = server + parts[parts.GetUpperBound(0)];
                                            // extension is matched with a substring test against
                                            // the lower-case extension. Example: ".xml;.csv"
                                            // accepts "a.XML", while an entry without an extension
                                            // is left out. A null or empty extension accepts every
                                            // entry, folders included.
                                            if (string.IsNullOrEmpty(extension) || (Path.GetExtension(fileName) != string.Empty && extension.Contains(Path.GetExtension(fileName).ToLower())))
                                            {
                                                result.Add(fileName); // Name der Datei
                                            }
                                        }
                                    }
                                }
                           }
                        }
                    }
                }
                else
                {
                    // Lokale Datei steht
                    if (Path.GetExtension(server) == string.Empty)
                    {
                        // pruefe den Pfad
                        var files = string.IsNullOrEmpty(user) ? Directory.GetFiles(server) : ImpersonateOperations.DirectoryGetFiles(server, user, pw);
                        // As in the FTP branch, a null or empty extension accepts every file.
                        result.AddRange(files.Where(item => string.IsNullOrEmpty(extension) || (Path.GetExtension(item) != string.Empty && extension.Contains(Path.GetExtension(item).ToLower()))));
                    }
                    else
                    {
                        // A path that has an extension is treated as a single file and returned
                        // without checking that it exists or that it matches the filter.
                        result.Add(server);
                    }
                }
            }
            catch (Exception ex)
            {
                // null means failure, while an empty list means nothing matched, so callers must
                // tell the two apart.
                result = null;
                EventLog.WriteEntry("RMHelper", "GetFileList: Quelle '" + server + "' Fehler: " + ex.Message, EventLogEntryType.Error, 0);
            }
            return result;
        }

        /// <summary>
        /// Lädt eine Datei vom Server in das local System
        /// </summary>
        /// <param name="server">Serveradresse</param>
        /// <param name="user">Benutzer / oder Leer</param>
        /// <param name="pw">Passwort / oder Leer</param>
        /// <returns>Temporäre Datei vom Server</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetSourceFile(string server, string user, string pw)
        {

            // The temporary file gets a random name under CommonApplicationData with the extension
            // .tmp. The caller is responsible for deleting it.
            string srcFn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.GetRandomFileName());
            srcFn = Path.ChangeExtension(srcFn, ".tmp");
            try
            {
                if (server.Contains("ftp://"))
                {
                    // Server
                    FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(server);
                    ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                    ftpRequest.Credentials = new NetworkCredential(user, pw);
                    using (FtpWebResponse response = (FtpWebResponse)ftpRequest.GetResponse())
                    {
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            // Schreibe in eine temporäre Datei
                            using (FileStream tempFileOut = File.Create(srcFn))
                            {
                                const int BUFFER_SIZE = 32 * 1024;
                                byte[] buffer = new byte[BUFFER_SIZE];
                                int bytesRead;
                                // The loop stops at end of stream. A null response stream leaves an
                                // empty file behind.
                                while (responseStream != null && (bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    tempFileOut.Write(buffer, 0, bytesRead);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Lokale Datei steht
                    if (!string.IsNullOrEmpty(server))
                    {
                        // With a user given, the copy runs under that user's identity, so the file
                        // may end up owned by someone other than the process.
                        if (string.IsNullOrEmpty(user))
                            File.Copy(server, srcFn, true);
                        else
                        {
                            ImpersonateOperations.Copy(server, srcFn, true, user, pw);
                        }
                        // Granting the current process identity full control keeps the copy
                        // readable and deletable after an impersonated copy.
                        System.Security.Principal.SecurityIdentifier sid;
                        using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                        {
                            sid = identity.User;
                        }
                        // An IOException in this method, such as a missing source, is logged and
                        // null is returned.
                        System.Security.AccessControl.FileSecurity sc = File.GetAccessControl(srcFn);
                        sc.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                        File.SetAccessControl(srcFn, sc);
                    }
                }
            }
            catch (IOException ex)
            {
                EventLog.WriteEntry("RMHelper", "GetSourceFile: Quelle '" + server + "' Ziel '" + srcFn + "' Fehler: " + ex.Message, EventLogEntryType.Error, 0);
                srcFn = null;
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("RMHelper", "GetSourceFile: Quelle '" + server + "' Ziel '" + srcFn + "' Fehler: " + ex.Message, EventLogEntryType.Error, 0);
            }
            // After another logged failure the path is still returned, so callers cannot detect
            // that failure from this value.
            return srcFn;
        }

        /// <summary>
        /// Legt eine lokale Datei auf dem FTP-Server ab
        /// </summary>
        /// <param name="server">Server</param>
        /// <param name="destinationFileName">Zieldatei</param>
        /// <param name="localPath">Quelldatei (lokal)</param>
        /// <param name="user">Benutzer / oder Leer</param>
        /// <param name="pw">Passwort / oder Leer</param>
        /// <returns>Status</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string PutFile(string server, string destinationFileName, string localPath, string user, string pw)
        {
            // A null target name falls back to the local file name. An empty string is kept as it
            // is.
            destinationFileName = destinationFileName ?? Path.GetFileName(localPath);
            string result = string.Empty;
            try
            {
                // For FTP, server + destinationFileName forms the upload URI, so server has to end
                // with "/".
                if (server.Contains("ftp://"))
                {
                    // Server
                    // STOR    = Dateienablegen
                    // Request
                    FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(server + destinationFileName);
                    ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                    ftpRequest.Credentials = new NetworkCredential(user, pw);

                    using (Stream requestStream = ftpRequest.GetRequestStream())
                    {
                        using (FileStream fileStream = File.OpenRead(localPath))
                        {
                            const int BUFFER_SIZE = 32 * 1024;
                            byte[] buffer = new byte[BUFFER_SIZE];
                            int read;
                            while ((read = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                requestStream.Write(buffer, 0, read);
                            }
                        }
                    }
                }
                else
                {
                    // Lokale Datei steht
                    if (!string.IsNullOrEmpty(server))
                    {
                        // The target folder is created if it is missing, but only for an
                        // unimpersonated path check. An impersonated copy still depends on this
                        // check running under the process account.
                        if (!Directory.Exists(server)) Directory.CreateDirectory(server);
                        if (string.IsNullOrEmpty(user))
                            File.Copy(localPath, Path.Combine(server, destinationFileName), true);
                        else
                        {
                            // Only the impersonated copy feeds back a status. The plain copy and
                            // FTP upload return an empty string on success, and every error
                            // returns ex.Message.
                            result = ImpersonateOperations.Copy(localPath, Path.Combine(server, destinationFileName), true, user, pw);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("RMHelper", "PutFile: Quelle '" + localPath + "' Ziel '" + server + "' Fehler: " + ex.Message, EventLogEntryType.Error, 0);
                result = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Versendet eine Error-EMail, sammelt dabei die verdeckten Fehlermeldungen aus der InnerException
        /// </summary>
        /// <param name="message">Meldungstext Beginn</param>
        /// <param name="subject">Betreff</param>
        /// <param name="ex">Exception</param>
        /// <param name="recipients">Empfängerliste</param>
        /// <param name="host">Host</param>
        /// <param name="user">Benutzer / oder Leer</param>
        /// <param name="password">Passwort oder Leer wenn Benutzer leer</param>
        /// <param name="sender">EMail des Senders</param>
        /// <param name="senderName">Name des Senders (optional Null)</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendErrorEmail(string message, string subject, Exception ex, string recipients, string host, string user, string password, string sender, string senderName)
        {
            var content = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(message))
            {
                content.AppendLine(message);
                content.AppendLine();
            }
            content.AppendLine("Message:").AppendLine(ex.Message);
            content.AppendLine("StackTrace:").AppendLine(ex.StackTrace);
            // The whole inner-exception chain is walked, from outermost to innermost, each with
            // its message and stack trace.
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                content.AppendLine("InnerException:").AppendLine(inner.Message);
                content.AppendLine("StackTrace:").AppendLine(inner.StackTrace);
            }

            SendEmail(content.ToString(), subject, recipients, host, user, password, sender, senderName);
        }

        /// <summary>
        /// Versendet eine EMail
        /// </summary>
        /// <param name="content">Text</param>
        /// <param name="subject">Betreff</param>
        /// <param name="recipients">Empfängerliste</param>
        /// <param name="host">Host</param>
        /// <param name="user">Benutzer / oder Leer</param>
        /// <param name="password">Passwort oder Leer wenn Benutzer leer</param>
        /// <param name="sender">EMail des Senders</param>
        /// <param name="senderName">Name des Senders (optional Null)</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendEmail(string content, string subject, string recipients, string host, string user, string password, string sender, string senderName)
        {
            var reciList = new List<string>();
            if (!string.IsNullOrWhiteSpace(recipients))
            {
                // Recipients are separated by commas only. Blank entries are dropped and
                // duplicates are sent only once, in the loop below, but spaces are not trimmed, so
                // "a@x, a@x" counts as two entries.
                reciList.AddRange(recipients.Split(','));
            }
            // host may be "name" or "name:port". Example: "smtp:587" sets port 587 with SSL, while
            // "smtp:25" keeps SSL off. If the port is missing or not a number, the client default
            // applies without SSL.
            var hostArray = host.Split(':');
            int port = 0;
            var client = new System.Net.Mail.SmtpClient(hostArray[0]);
            if(hostArray.Length == 2 && int.TryParse(hostArray[1], out port))
            {
                client.Port = port;
                if(port != 25)
                {
                    client.EnableSsl = true;
                }
            }
            client.UseDefaultCredentials = false;
            // Credentials are always sent, even when user and password are empty.
            client.Credentials = new NetworkCredential(user, password);
            client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
            // Each recipient gets a separate message, so one failed Send throws and the remaining
            // recipients are not mailed.
            foreach (string reci in reciList.Where(x => x != string.Empty).Distinct())
            {
                System.Net.Mail.MailMessage m = new System.Net.Mail.MailMessage();
                m.IsBodyHtml = false;
                m.From = new System.Net.Mail.MailAddress(sender, senderName ?? sender);
                m.Subject = subject;
                m.Body = content;
                m.To.Add(reci);
                client.Send(m);
                m.Dispose();
            }
            client.Dispose();
        }
    }
}
