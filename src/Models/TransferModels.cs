/*
 * Data shapes for the cloud share service: the result of starting a share, the result of claiming
 * a direct link, and a probe telling the share's state and which checks must pass before claiming.
 */
using System.Collections.Generic;

namespace TeltaVel.Windows.Models
{
    /// <summary>分享中的一个文件；Url 为其下载地址。</summary>
    public class WebFile
    {
        public string Name { get; set; } = "";
        public long Size { get; set; }
        public string Url { get; set; } = "";
    }

    /// <summary>发起分享返回结果。</summary>
    public class SendResult
    {
        public int ShareId { get; set; }
        public bool UseDirect { get; set; }
        public string Code { get; set; } = "";
        /// <summary>
        /// Holds a path rather than a full link; the send page prefixes a host before showing,
        /// copying or opening it.
        /// </summary>
        public string DirectUrl { get; set; } = "";
        public string Status { get; set; } = "";        // uploading | queued
        /// <summary>
        /// The send page shows this position only when Status is "queued".
        /// </summary>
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

    /// <summary>直链探测结果：分享状态及领取前需要验证的项目。</summary>
    public class DirectProbe
    {
        /// <summary>active / missing / expired / cancelled / queued</summary>
        public string State { get; set; } = "";
        public bool NeedPhone { get; set; }
        public bool NeedEmail { get; set; }
        public bool NeedCode { get; set; }
        /// <summary>需要验证的项目数，任填一项正确即可</summary>
        public int NeedCount { get; set; }
    }
}
