using System.Collections.Generic;

namespace TeltaVel.Windows.Models
{
    /// <summary>发起分享返回结果。</summary>
    public class SendResult
    {
        public int ShareId { get; set; }
        public bool UseDirect { get; set; }
        public string Code { get; set; } = "";
        /// <summary>
        /// A server-relative path; the page adds the host before showing or opening it.
        /// </summary>
        public string DirectUrl { get; set; } = "";
        /// <summary>
        /// Only "queued" is told apart by the page; QueuedPos has meaning only in that case.
        /// </summary>
        public string Status { get; set; } = "";        // uploading | queued
        public int QueuedPos { get; set; }
        public string ExpireAt { get; set; } = "";
        public int DurationDays { get; set; }
        public List<WebFile> Files { get; set; } = new List<WebFile>();
    }

    /// <summary>领取直链结果。</summary>
    public class ClaimResult
    {
        public string Ticket { get; set; } = "";
        public string ShareToken { get; set; } = "";
        public string Title { get; set; } = "";
        public List<WebFile> Files { get; set; } = new List<WebFile>();
    }
}
