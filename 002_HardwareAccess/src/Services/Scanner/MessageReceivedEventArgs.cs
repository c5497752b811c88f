using System;

namespace HardwareAccess.Services.Scanner
{
    /// <summary>
    /// Carries the text of one message received from the wrapper.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public string MessageString { get; set; }
    }
}
