using System;
using System.IO;

namespace Siemens.Automation.Setup.Sia.SiaUnzip
{
    /// <summary>
    /// The log of a run: counts the errors and warnings sent, and once FullPath is set, appends
    /// each message to that file.
    /// </summary>
    public class LogFile
    {
        /// <summary>The instance that MessageSender hands its messages to.</summary>
        private static LogFile m_Current = new LogFile();

        /// <summary>The log file, open from the first message written to it.</summary>
        private StreamWriter m_Writer;

        /// <summary>The path of the log file.</summary>
        private string m_FullPath;

        /// <summary>
        /// Makes a new current instance, and closes the file of the one before.
        /// </summary>
        public static LogFile CreateInstance()
        {
            m_Current.Close();
            m_Current = new LogFile();
            return m_Current;
        }

        /// <summary>The current instance.</summary>
        internal static LogFile Current
        {
            get { return m_Current; }
        }

        /// <summary>
        /// Below 2, Debug and Debug2 messages are left out of the file.
        /// </summary>
        public int LogLevel { get; set; }

        /// <summary>
        /// The path of the log file; null or empty writes no file.
        /// </summary>
        public string FullPath
        {
            get { return m_FullPath; }
            set
            {
                Close();
                m_FullPath = value;
            }
        }

        /// <summary>The number of Error messages sent.</summary>
        public int Errors { get; private set; }

        /// <summary>The number of Warning and Warning2 messages sent.</summary>
        public int Warnings { get; private set; }

        /// <summary>
        /// The line that the console and the log file show for a message.
        /// </summary>
        public static string GetMessageText(LogMessageEventArgs e)
        {
            return String.Format("{0,-8} {1} {2}", e.Severity, e.Context, e.Text);
        }

        /// <summary>
        /// Counts the message, and appends it to the log file.
        /// </summary>
        internal void Write(LogMessageEventArgs e)
        {
            switch (e.Severity)
            {
                case LogMessageSeverity.Error:
                    Errors++;
                    break;
                case LogMessageSeverity.Warning:
                case LogMessageSeverity.Warning2:
                    Warnings++;
                    break;
            }

            if (String.IsNullOrEmpty(m_FullPath))
            {
                return;
            }

            if (LogLevel < 2 && (e.Severity == LogMessageSeverity.Debug || e.Severity == LogMessageSeverity.Debug2))
            {
                return;
            }

            if (m_Writer == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(m_FullPath));
                m_Writer = new StreamWriter(m_FullPath, true);
                m_Writer.AutoFlush = true;
            }
            m_Writer.WriteLine(GetMessageText(e));
        }

        /// <summary>
        /// Closes the log file; the next message opens it again.
        /// </summary>
        private void Close()
        {
            if (m_Writer != null)
            {
                m_Writer.Dispose();
                m_Writer = null;
            }
        }
    }
}
