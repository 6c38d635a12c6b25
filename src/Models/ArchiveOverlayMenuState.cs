/*
 * Plain data for the archive playback overlay: playback and audio flags, display texts, the full
 * and visible time ranges with the current position, and the recorded sequences to draw.
 */
using System;
using System.Collections.Generic;

namespace MobileClientV2.Models
{
    public class ArchiveOverlayMenuState
    {
        public bool IsPaused { get; set; }
        public bool IsAudioAvailable { get; set; }
        public bool IsAudioEnabled { get; set; }

        public string TimeText { get; set; } = "00:00:00";
        public string SpeedText { get; set; } = "x1";

        public DateTime TotalStart { get; set; }
        public DateTime TotalEnd { get; set; }

        public DateTime VisibleStart { get; set; }
        public DateTime VisibleEnd { get; set; }
        public DateTime CurrentTime { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so a new instance holds no sequences.
        /// </summary>
        public List<ArchiveSequence> Sequences { get; set; }
            = new List<ArchiveSequence>();
    }

    public class ArchiveSequence
    {
        public DateTime RecordStart { get; set; }
        public DateTime RecordEnd { get; set; }
        public Guid DiskID { get; set; }
        public string Reason { get; set; }
        public bool IsFinished { get; set; }
    }
}
