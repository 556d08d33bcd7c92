using System;

namespace Siemens.Automation.Setup.Sia.SiaUnzip
{
    /// <summary>
    /// One log message: its severity, its text and the context it was sent in.
    /// </summary>
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>Initializes a new instance of the LogMessageEventArgs class.</summary>
        public LogMessageEventArgs(LogMessageSeverity severity, string text, string context)
        {
            Severity = severity;
            Text = text;
            Context = context;
        }

        /// <summary>The severity of the message.</summary>
        public LogMessageSeverity Severity { get; private set; }

        /// <summary>The text of the message.</summary>
        public string Text { get; private set; }

        /// <summary>The context the message was sent in, such as "Unzip()".</summary>
        public string Context { get; private set; }
    }
}
