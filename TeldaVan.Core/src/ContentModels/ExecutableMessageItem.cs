/*
 * Defines the kinds of messages an execution can produce and a model for one such message, with
 * display values derived from its fields: elapsed time text, an icon path and an error flag.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Messages;

namespace TeldaVan.Core.ContentModels
{
    /// <summary>
    /// Values are distinct bits, but Image and IsError compare for exact equality, so a combined
    /// value such as Error | Output falls to the empty image and is not an error.
    /// </summary>
    [Flags]
    public enum ExecutableMessageType
    {
        Application = 1,
        Error = 2,
        Output = 4,
        Finish = 8
    }

    public class ExecutableMessageItemModel
    {
        public ExecutableMessageType MessageType { get; set; }
        public string Message { get; set; }
        public int Number { get; set; }
        public int? Class { get; set; }
        public int? State { get; set; }
        public string Procedure { get; set; }
        public int? LineNumber { get; set; }
        public TimeSpan? Time { get; set; }
        public string TimeString
        {
            get
            {
                if (Time != null)
                {
                    // Minutes come from truncated TotalMinutes, and seconds and tenths from the
                    // TimeSpan format; for example, 75.4 seconds gives "1:15.4".
                    return String.Format("{0}:{1:ss'.'f}", (int)Time.Value.TotalMinutes, Time);
                }
                return "";
            }
        }
        
        public string Image
        {
            get
            {
                switch (MessageType)
                {
                    case ExecutableMessageType.Error: return "/Images/errorsmall.png";
                    case ExecutableMessageType.Output: return "/Images/logsmall.gif";
                    case ExecutableMessageType.Application: return "/Images/infosmall.png";
                    case ExecutableMessageType.Finish: return "/Images/oksmall.png";
                    default: return "";
                }
            }
        }

        public bool IsError
        {
            get
            {
                return MessageType == ExecutableMessageType.Error;
            }
        }
    }
}
