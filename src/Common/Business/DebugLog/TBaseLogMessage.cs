using System.Diagnostics;

namespace Quest.Tuning.Common.Business.DebugLog
{
    /// <summary>
    /// Sends debug messages to the trace listeners.
    /// </summary>
    public class TBaseLogMessage
    {
        /// <summary>
        /// Write a message to System.Diagnostics.Trace under the category's name.
        /// </summary>
        /// <param name="aCategory">the category of the message</param>
        /// <param name="aMessage">the message</param>
        public static void SendLog(LogCategory aCategory, string aMessage)
        {
            Trace.WriteLine(aMessage, aCategory.ToString());
        }
    }
}
