using System;

namespace Proxy.Mono.Master.CommonMaster
{
    /// <summary>
    /// Represents an error in parsing URLs
    /// </summary>
    public class WebConsoleURLException : Exception
    {
        /// <summary>
        /// Every message is wrapped in the shared "invalid web console URL" format.
        /// </summary>
        public WebConsoleURLException(string message) : base(string.Format(strings.Message_WebConsoleUrlError_Formatted, message)) {}
        
    }
}
