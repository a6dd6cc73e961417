/*
 * Writes timestamped lines to a fixed log file and splits an exception into labelled log lines.
 * Log shares two static fields across calls. isWriting makes a call that arrives during another
 * write wait two seconds first, and lastMessage drops a line identical to the one just written.
 * LogError feeds its pieces to Log one by one.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace MiriTix.Helpers
{
    public static class Utility
    {

        private static bool isWriting = false;
        private static string lastMessage = string.Empty;

        /// <summary>
        /// Being async void, it cannot be awaited by callers; a call runs synchronously to the end
        /// unless it first waits on the delay.
        /// </summary>
        public static async void Log(string str)
        {
            if (isWriting)
            {
                await Task.Delay(2000);
            }

            try
            {
                string dt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var lineMsg = dt + "\t" + str;

                // The comparison includes the second-resolution timestamp, so the same text logged
                // twice within one second is written once, but is written again a second later.
                if (lastMessage.Equals(lineMsg))
                {
                    return;
                }

                isWriting = true;
                lastMessage = lineMsg;

                var path = @"C:\instock\bin";
                var fileLocation = Path.Combine(path, "Servicecontrol.log");

                Directory.CreateDirectory(path);

                if (!File.Exists(fileLocation))
                {
                    File.CreateText(fileLocation).Close();
                }

                string logStr = dt + "\t" + str;

                // Each entry is written with a leading newline, so entries stay on separate lines
                // and the file begins with an empty line.
                File.AppendAllText(fileLocation, Environment.NewLine + dt + "\t" + str);

            }
            catch (Exception ex)
            {
                // A failed write cannot be recorded in the same file, so it goes to the debug output.
                System.Diagnostics.Debug.WriteLine(ex);
            }
            isWriting = false;
        }


        public static async Task LogError(Exception exx)
        {
            // Null parts become empty strings so the labelled messages below can still be built.
            var errs = new[] {
                    exx.Message == null ? "" :  exx.Message.ToString(),
                    exx.StackTrace == null ? "" :  exx.StackTrace.ToString(),
                    exx.InnerException == null  ? "" :  exx.InnerException.ToString()
                };
            try
            {
                var errmsg = "";

                for (var i = 0; i < errs.Length; i++)
                {
                    if (errs[i] == errs[0])
                    {
                        errmsg = "Exception Message:" + errs[i];
                        Log(errmsg);
                    }
                    else if (errs[i] == errs[1])
                    {
                        errmsg = "StackTrace:" + errs[i];
                        Log(errmsg);
                    }
                    else if (errs[i] == errs[2])
                    {
                        errmsg = "InnerException:" + errs[i];
                        Log(errmsg);
                    }

                }

            }
            catch (Exception ex)
            {
                await LogError(ex);
            }
        }
    }
}
