/*
 * Data shapes for support threads and their messages, filled by property name from the service's
 * JSON, plus the byte cap for one screenshot.
 */
namespace PeldaRo
{
    internal sealed class SupportThread
    {
        public string id { get; set; }
        public string subject { get; set; }
        public string status { get; set; }
        public bool unread { get; set; }
        public string lastAuthor { get; set; }
        public string lastMessage { get; set; }
        public string updated { get; set; }
    }

    internal sealed class SupportMessage
    {
        public string author { get; set; }
        public string body { get; set; }
        public string createdAt { get; set; }
        /// <summary>
        /// attachments is a count beside attachmentIds; nothing here ties their lengths together.
        /// </summary>
        public int attachments { get; set; }
        public string[] attachmentIds { get; set; }
    }

    internal static class PipSupportImage
    {
        // 5 MiB, the service's limit for one support screenshot.
        internal const int MaxBytes = 5 * 1024 * 1024;
    }
}
