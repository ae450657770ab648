/*
 * Keeps sent and received file records as one JSON string in the app settings, newest first and
 * capped at 100 entries. Add reads the whole list through GetAll, prepends, trims and writes it
 * back through Save, so every call rewrites all records. Nothing is recorded when history saving
 * is off in settings. Read and write errors are swallowed so history never breaks a transfer, and
 * FormatSize turns byte counts into short display text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows.Services
{
    public static class LocalTransferHistory
    {
        private const string Key = "local_transfer_history";
        private const int MaxCount = 100;

        public class LocalRecord
        {
            public string FileName { get; set; } = "";
            public string FilePath { get; set; } = "";
            public long FileSize { get; set; }
            public long Timestamp { get; set; }
            public bool IsReceive { get; set; }

            public LocalRecord() { }

            public LocalRecord(string fileName, string filePath, long fileSize, long timestamp, bool isReceive)
            {
                FileName = fileName;
                FilePath = filePath;
                FileSize = fileSize;
                Timestamp = timestamp;
                IsReceive = isReceive;
            }
        }

        public static void Add(string fileName, string filePath, long fileSize, bool isReceive)
        {
            try
            {
                if (!SettingsHelper.IsSaveHistoryEnabled())
                    return;

                var all = GetAll();
                // Timestamp is Unix milliseconds at insertion; inserting at index 0 keeps newest
                // first, so trimming from MaxCount drops the oldest, e.g. a list of 101 loses its
                // last entry.
                all.Insert(0, new LocalRecord(
                    fileName, filePath, fileSize,
                    DateTimeOffset.Now.ToUnixTimeMilliseconds(), isReceive));
                if (all.Count > MaxCount)
                    all.RemoveRange(MaxCount, all.Count - MaxCount);
                Save(all);
            }
            catch
            {
                // 历史落盘失败不影响传输本身
            }
        }

        public static List<LocalRecord> GetAll()
        {
            try
            {
                var json = SettingsHelper.GetSetting(Key, "[]");
                // A missing key, null or malformed JSON all yield an empty list rather than an
                // error.
                return JsonSerializer.Deserialize<List<LocalRecord>>(json ?? "[]", JsonOpt) ?? new List<LocalRecord>();
            }
            catch
            {
                return new List<LocalRecord>();
            }
        }

        public static void Clear()
        {
            try
            {
                SettingsHelper.SetSetting(Key, "[]");
            }
            catch
            {
                // ignore
            }
        }

        private static readonly JsonSerializerOptions JsonOpt = new JsonSerializerOptions { WriteIndented = false };

        private static void Save(List<LocalRecord> list)
        {
            SettingsHelper.SetSetting(Key, JsonSerializer.Serialize(list, JsonOpt));
        }

        /// <summary>
        /// Uses 1024-based units with a threshold at each power: 1023 gives "1023 B", 1536 gives
        /// "1.5 KB", and anything from 1073741824 bytes up is shown in GB with two decimals.
        /// </summary>
        public static string FormatSize(long size)
        {
            if (size < 1024L) return $"{size} B";
            if (size < 1048576L) return $"{size / 1024.0:F1} KB";
            if (size < 1073741824L) return $"{size / 1048576.0:F1} MB";
            return $"{size / 1073741824.0:F2} GB";
        }
    }
}
