/*
 * Writes timestamped text lines to a per-address log file under a Logs/year/month/day folder tree.
 * A Log builds its file path once, at construction. Each WriteLine call then opens that file in
 * append mode, writes one line and closes it. A static lock serialises writes from every Log
 * instance and every thread.
 */
using System;

namespace trk
{
    class Log
    {
        public string path;
        public int address;
        public System.IO.StreamWriter writer;

        /// <summary>
        /// Relative to the process working directory, so the log tree follows wherever the program
        /// is started from.
        /// </summary>
        private static string dirPath = @"Logs";
        private static object locker = new object();
        
        /// <summary>
        /// Creates only the root Logs folder; the constructor creates the dated subfolders itself.
        /// </summary>
        public static void install() 
        {
            if (!System.IO.Directory.Exists(dirPath))
            {
                System.IO.Directory.CreateDirectory(dirPath);
            }
        }

        public Log(int address)
        {
            this.address = address;
            DateTime dt = DateTime.Now;

            string y = dt.ToString("yyyy");
            path = System.IO.Path.Combine(dirPath, y);
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            // "MMMM" gives the full month name in the current culture, so folder names depend on
            // the machine's locale.
            string m = dt.ToString("MMMM");
            path = System.IO.Path.Combine(path, m);
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            string d = dt.ToString("dd");
            path = System.IO.Path.Combine(path, d);
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

            // "hh" is the 12-hour clock. A Log created at 2:05:09 for address 3 gets the file name
            // 3-02-05-09.txt. Two Logs created in the same second for the same address share one
            // file.
            string s = dt.ToString("hh-mm-ss");
            path = System.IO.Path.Combine(path, address.ToString() + "-" + s + ".txt");
        }

        public void WriteLine(string msg) 
        {
            // The lock is static, so writers in different Log instances also wait for each other,
            // not only writers in the same instance.
            lock (locker)
            {
                DateTime dt = DateTime.Now;
                // The writer is opened and closed on every call, so nothing stays buffered and the
                // file is not held open between lines.
                writer = new System.IO.StreamWriter(path, true);
                writer.WriteLine(dt.ToString("hh:mm:ss") + " " + msg);
                writer.Close();
            }
        }


    }
}
