/*
 * Implements the duplex service contract: GetData formats the number into a reply,
 * GetDataUsingDataContract rejects null and appends a suffix to the string when the flag is set,
 * and Message logs the text and then echoes it back through the calling client's callback channel.
 * Log appends timestamped lines to a monthly file in the folder named by the DatabasePath setting,
 * and a static lock serializes writers.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;
using IStockCommService.Helpers;

namespace IStockCommService
{
    public class WSService : IWSService
    {
        /// <summary>
        /// Gets the data described by value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>System.String.</returns>
        public string GetData(int value)
        {
            return string.Format("You entered: {0}", value);
        }

        /// <summary>
        /// Gets the data using data contract.
        /// </summary>
        /// <param name="composite">The composite.</param>
        /// <returns>CompositeType.</returns>
        /// <exception cref="ArgumentNullException">composite</exception>
        public CompositeType GetDataUsingDataContract(CompositeType composite)
        {
            if (composite == null)
            {
                throw new ArgumentNullException("composite");
            }
            // The same instance is changed and returned; with BoolValue false the string passes
            // through unchanged, while with true "Hello " becomes "Hello Suffix".
            if (composite.BoolValue)
            {
                composite.StringValue += "Suffix";
            }
            return composite;

        }

        Task IWSService.Message(string message)
        {
            // The callback channel is read from the context of the call being handled, so it
            // belongs to the client that sent this message.
            var callback = OperationContext.Current.GetCallbackChannel<IWSServiceCallback>();
            Log("Message received:" + message);

            return callback.OnMessage(message);
        }

        private IWSServiceCallback Callback
        {
            get
            {
                return OperationContext.Current.GetCallbackChannel<IWSServiceCallback>();
            }
        }

        /// <summary>
        /// Static so that every service instance shares one lock and concurrent appends to the same
        /// monthly file cannot interleave.
        /// </summary>
        private static readonly object logLock = new object();

        public void Log(string str)
        {
            string path = IStockCommService.Helpers.Utility.getSettings("appSettings", "DatabasePath");
            StreamWriter sw;
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The file name carries the year and month from the yyyyMM format, so a new log file
            // starts each month.
            string filepath = Path.Combine(path, "Comm_" + DateTime.Now.ToString("yyyyMM") + ".log");
            lock (logLock)
            {
                if (!File.Exists(filepath))
                {
                    sw = File.CreateText(filepath);
                    sw.Close();
                }
                using (sw = File.AppendText(filepath))
                {
                    sw.WriteLine(now + "\t" + str);
                }
                sw.Close();
            }
        }
    }
}
