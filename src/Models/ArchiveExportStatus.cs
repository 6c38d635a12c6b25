/*
 * Holds an archive export's reported status word, progress percentage and error text. Each Is*
 * flag compares Status case-insensitively with one fixed word, so "success" and "SUCCESS" both
 * make IsSuccess true.
 */
using System;

namespace MobileClientV2.Models
{
    public class ArchiveExportStatus
    {
        public string Status { get; set; } = string.Empty;
        public int Percent { get; set; }
        public string Error { get; set; } = string.Empty;
        public bool IsSuccess => Status.Equals("Success", StringComparison.OrdinalIgnoreCase);
        public bool IsError => Status.Equals("Error", StringComparison.OrdinalIgnoreCase);
        public bool IsCanceled => Status.Equals("Canceled", StringComparison.OrdinalIgnoreCase);
        public bool IsExporting => Status.Equals("Exporting", StringComparison.OrdinalIgnoreCase);
    }
}
