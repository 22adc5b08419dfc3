/*
 * Keeps one named event, error or boot log in memory and writes it to a file under the user's
 * Personal folder, in AFDAU Logs, then the device id, then the log name. Callers append data with
 * SaveLogBuffer and set the device id before SaveLogFile, which writes the buffer and starts a
 * fresh empty one. Equality and ordering compare only Name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows;

namespace AFDAU_LogSet
{
    public class LogSet : IEquatable<LogSet>, IComparable<LogSet>
    {
        private LogType log_type {  get; set; }
        public string Name { get; set; }
        private string folder_path_base { get; set; }
        private string device_id {  get; set; }
        private string file_name { get; set; }

        private MemoryStream log_buf { get; set; } = new MemoryStream();

        public LogSet(string name, LogType type)
        {
            Name = name;
            log_type = type;
            // The base ends in a separator, so the device id is appended straight after it.
            folder_path_base = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\AFDAU Logs\\";
            // A log type not listed here leaves file_name null.
            switch (log_type)
            {
                case LogType.EVENT:
                    file_name = "event_log.csv";
                    break;

                case LogType.ERROR:
                    file_name = "error_log.txt";
                    break;

                case LogType.BOOT:
                    file_name = "boot_log.txt";
                    break;
            }
        }

        /// <summary>
        /// Hides object.GetType, so on a LogSet reference this returns the log kind, not the
        /// runtime type.
        /// </summary>
        public LogType GetType()
        {
            return log_type;
        }

        public void SaveLogBuffer(MemoryStream buf)
        {
            // Rewinds the source so all of it is copied; log_buf is not rewound, so repeated calls
            // append one after another.
            buf.Position = 0;
            buf.CopyTo(this.log_buf);
        }

        public int SortByNameDescending(string name1, string name2)
        {
            return name2.CompareTo(name1);
        }

        public int CompareTo(LogSet compareSet)
        {

            // A null value means that this object is greater.
            if (compareSet == null)
                return 1;

            else
                return this.Name.CompareTo(compareSet.Name);
        }

        public bool Equals(LogSet other)
        {
            if (other == null) return false;
            return (this.Name.Equals(other.Name));

        }

        public void SetDeviceID(string id)
        {
            device_id = id;
        }

        public void SaveLogFile()
        {
            try
            {

                // Directory errors are only printed; writing the file below then fails if the
                // folder is still missing.
                if (Directory.Exists(folder_path_base + device_id + "/" + Name))
                {
                    Console.WriteLine("That path exists already.");
                    
                }

                // Try to create the directory.
                else
                {
                    Directory.CreateDirectory(folder_path_base + device_id + "/" + Name);
                    Console.WriteLine("The directory was created successfully at {0}.", folder_path_base + "/" + device_id);

                }
            }
            catch (Exception e)
            {
                Console.WriteLine("The process failed: {0}", e.ToString());
            }

            // FileMode.Create replaces any earlier file of the same name.
            using (FileStream fs = new FileStream(folder_path_base + device_id + "/" + Name + "/" + file_name, FileMode.Create, FileAccess.Write))
            {
                this.log_buf.Position = 0;
                string text = new StreamReader(this.log_buf).ReadToEnd(); 
                // Re-encoding as ASCII writes any character outside that range as '?'.
                byte[] data = Encoding.ASCII.GetBytes(text);
                fs.Write(data, 0, data.Length);
                fs.Flush();
                fs.Close();
                this.log_buf.Flush();
                this.log_buf.Position = 0;
                this.log_buf.Close();
                // The closed buffer is swapped for a new one so the next SaveLogBuffer starts
                // empty.
                this.log_buf = new MemoryStream();
                
            }

        }
        public void OpenEventLogDirectory()
        {
            // Quotes are stripped from the path and the whole path is quoted, so the space in
            // AFDAU Logs reaches explorer as one argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo() { Arguments = "\"" + (folder_path_base + device_id).Replace("\"", "") + "\"", FileName = "explorer.exe" });
        }

    }


}
