using System;
using System.Collections.Generic;

namespace Siemens.Automation.Setup.Sia.SiaUnzip
{
    /// <summary>
    /// Sends log messages: each one goes to the current LogFile and to the handlers of
    /// LogMessageEvent, with the context it was sent in.
    /// </summary>
    public class MessageSender : ISendLogMessages
    {
        /// <summary>The context names, the current one on top.</summary>
        private readonly Stack<string> m_Contexts = new Stack<string>();

        /// <summary>Raised for every message sent.</summary>
        public event LogMessageHandler LogMessageEvent;

        /// <summary>
        /// The messages that follow are sent in the named context, until RestoreContext.
        /// </summary>
        public void SetContext(string name)
        {
            m_Contexts.Push(name);
        }

        /// <summary>
        /// Returns to the context that was current before the last SetContext.
        /// </summary>
        public void RestoreContext()
        {
            if (m_Contexts.Count > 0)
            {
                m_Contexts.Pop();
            }
        }

        /// <summary>
        /// Sends an Info1 message.
        /// </summary>
        public void RaiseLogMessage(string message)
        {
            RaiseLogMessage(LogMessageSeverity.Info1, message);
        }

        /// <summary>
        /// Sends a message with the given severity.
        /// </summary>
        public void RaiseLogMessage(LogMessageSeverity severity, string message)
        {
            var e = new LogMessageEventArgs(severity, message, m_Contexts.Count > 0 ? m_Contexts.Peek() : String.Empty);

            LogFile.Current.Write(e);

            LogMessageHandler handler = LogMessageEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
