/*
 * Appends UTC-stamped lines to launcher.log in the given home folder, with one lock serialising
 * writers. At construction it copies a log above 1 MiB over launcher.log.1 and starts a new one.
 */
using System;
using System.IO;
using System.Text;

namespace ProjectTD.QaLauncher
{
    // One plain line per event in the launcher's home folder, rotated
    // when it grows past a megabyte.
    sealed class Log
    {
        readonly string path;
        readonly object gate = new object();

        public Log(string home)
        {
            path = Path.Combine(home, "launcher.log");
            try
            {
                FileInfo info = new FileInfo(path);
                if (info.Exists && info.Length > 1024 * 1024)
                {
                    File.Copy(path, path + ".1", true);
                    File.Delete(path);
                }
            }
            catch (IOException) { /* logging must never stop an update */ }
        }

        public void Write(string message)
        {
            lock (gate)
            {
                try
                {
                    // Each line holds the date, the time and a Z, then the message. An IOException
                    // drops the line instead of failing the caller.
                    File.AppendAllText(path,
                        String.Format("{0:yyyy-MM-dd HH:mm:ss}Z {1}{2}", DateTime.UtcNow, message, Environment.NewLine),
                        Encoding.UTF8);
                }
                catch (IOException) { /* or an update */ }
            }
        }
    }
}
