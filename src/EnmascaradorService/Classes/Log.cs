/*
 * Appends a timestamped line to a per-day text file under a fixed log folder, creating the folder
 * when the day's file is missing. Any failure is printed to the console and not thrown, so logging
 * never stops the caller.
 */
using System;
using System.IO;

namespace EnmascaradorService.Classes
{
    public class Log
    {
        public static void WriteLog(string log)
        {
            try
            {
                // Month and day are not zero-padded, so file names vary in length.
                string today = DateTime.Now.Year.ToString() + "_" + DateTime.Now.Month.ToString() + "_" + DateTime.Now.Day.ToString();
                string filePath = Path.Combine("C:\\Enmascarador_Logs\\", today + ".txt");
                if (!File.Exists(filePath))
                {
                    FileInfo f = new FileInfo(filePath);
                    f.Directory.Create();
                }
                using (StreamWriter w = new StreamWriter(filePath, true))
                {
                    w.WriteLine("[[" + DateTime.Now.ToString() + "]]" + "\t -- " + log);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
