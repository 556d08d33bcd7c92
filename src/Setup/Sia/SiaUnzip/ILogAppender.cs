using System;

namespace Siemens.Automation.Setup.Sia.SiaUnzip
{
    // definition of a log event handler
    public delegate void LogMessageHandler(Object sender, LogMessageEventArgs e);

    /// <summary>
    /// define a interface to log a message
    /// </summary>
    public interface ISendLogMessages
    {
        // this event is triggered when a new log message was send
        event LogMessageHandler LogMessageEvent;
    }


    /// <summary>
    /// there are differtent levels for with a message could be logged.
    /// </summary>
    public enum LogMessageSeverity
    {
        /// <summary>An error is aicident</summary>
        Error,
        /// <summary>The condition might or will result in unwanted behavior</summary>
        Warning,
        /// <summary>For waring to UIs</summary>
        Warning2,
        /// <summary>Information, occures frequent</summary>
        Info1,
        /// <summary>Information, occures frequent</summary>
        Info2,
        /// <summary>Inidcate the begin of an operation</summary>
        Header,
        /// <summary>Indicate the end of an operation, when the header is in the same log, this should always be written for either success or failure</summary>
        Footer,
        /// <summary>Additional text to the operation</summary>
        Text,
        /// <summary>Certain debug conditions</summary>
        Debug,
        /// <summary>Certain debug conditions that occures frequent</summary>
        Debug2,
        /// <summary>Unformatted text</summary>
        RawText
    }
}
