/*
 * Holds share records as plain settable properties, with strings starting empty and the file list
 * starting as an empty list rather than null. StatusText turns the four known status values into
 * Chinese labels and passes any other value through unchanged. ShareDetail extends the summary
 * with the recipient's phone and email.
 */
using System.Collections.Generic;

namespace TeltaVel.Windows.Models
{
    /// <summary>
    /// 分享列表/摘要项
    /// </summary>
    public class ShareSummary
    {
        public int    Id            { get; set; }
        public string Code          { get; set; } = "";
        public string DirectUrl     { get; set; } = "";
        public string Status        { get; set; } = "";       // active / queued / expired / cancelled
        public int    QueuedPos     { get; set; }
        public string CreatedAt     { get; set; } = "";
        public string ExpireAt      { get; set; } = "";
        public int    DurationDays  { get; set; }
        public long   RemainMs     { get; set; }
        public bool   AllowPhone    { get; set; }
        public bool   AllowEmail    { get; set; }
        public bool   AllowCode     { get; set; }
        public bool   UseDirect     { get; set; }
        public int    FileCount     { get; set; }
        public long   TotalBytes    { get; set; }
        public List<WebFile> Files  { get; set; } = new();

        /// <summary>
        /// 状态中文描述
        /// </summary>
        public string StatusText => Status switch
        {
            "active"    => "进行中",
            "queued"    => "排队中",
            "expired"   => "已过期",
            "cancelled" => "已取消",
            _           => Status
        };
    }

    /// <summary>
    /// 分享详情（包含收件人信息）
    /// </summary>
    public class ShareDetail : ShareSummary
    {
        /// <summary>
        /// Like the inherited text fields, both start as empty strings, so an unset value reads as
        /// empty, not null.
        /// </summary>
        public string ReceivePhone { get; set; } = "";
        public string ReceiveEmail { get; set; } = "";
    }
}
