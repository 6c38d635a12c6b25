/*
 * Holds one camera as a row of the Cameras table, plus view state that is never stored: the latest
 * snapshot bytes, an error message and a reconnecting flag. Writing SnapshotBytes, ErrorMessage or
 * IsReconnecting raises change notifications for the computed flags that read them, so bound views
 * refresh HasError, IsSnapshotLoading, CanUseAudio, CanUsePTZ and the image together. A non-empty
 * snapshot clears both the error and the reconnecting flag, and each changed snapshot value is
 * also passed to the camera's own MjpegDecoder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MobileClientV2.Enums;
using MobileClientV2.Graphics.MJPEG;
using SQLite;

namespace MobileClientV2.Models;

[Table("Cameras")]
public class Camera : ObservableObject
{
    [PrimaryKey, AutoIncrement, Column("id")]
    public int ID { get; set; }

    private byte[]? _snapshotBytes;

    [NotNull, Column("cameraid")]
    public Guid CameraID { get; set; }

    [Column("snapshot")]
    public byte[]? SnapshotBytes
    {
        get => _snapshotBytes;
        set
        {
            // The comparison is by array reference, so a new array with identical bytes still
            // counts as a change and is passed to the decoder again.
            if (_snapshotBytes != value)
            {
                _snapshotBytes = value;
                OnPropertyChanged(nameof(SnapshotBytes));
                OnPropertyChanged(nameof(SnapshotImage));
                OnPropertyChanged(nameof(IsSnapshotLoading));
                OnPropertyChanged(nameof(HasError));
                // Only a non-empty frame counts as recovery; null or an empty array leaves the
                // error and reconnecting state unchanged.
                if (_snapshotBytes is not null && _snapshotBytes.Length > 0)
                {
                    IsReconnecting = false;
                    ErrorMessage = null;
                }
                // This also runs for null and empty values, so the decoder receives every change,
                // not only frames.
                MjpegDecoder.UpdateFrame(_snapshotBytes);
            }
        }
    }

    [Ignore]
    public GraphicsView? GraphicsView { get; set; }

    [Ignore]
    public MjpegDecoder MjpegDecoder { get; } = new();

    [Ignore]
    public ImageSource? SnapshotImage
    {
        get
        {
            if (SnapshotBytes is null || SnapshotBytes.Length == 0)
                return null;

            // An empty array gives no image, just like null. The stream factory reads
            // SnapshotBytes when the image is loaded, not when this getter runs.
            return ImageSource.FromStream(() => new MemoryStream(SnapshotBytes));
        }
    }

    /// <summary>
    /// An empty array is not null, so it shows neither an image nor the loading state.
    /// </summary>
    [Ignore]
    public bool IsSnapshotLoading => !IsDisabled && SnapshotBytes is null && string.IsNullOrEmpty(ErrorMessage);

    [NotNull, Column("disabled")]
    public bool IsDisabled { get; set; }

    [NotNull, Column("audio")]
    public bool IsAudioEnabled { get; set; }

    [NotNull, Column("substream")]
    public bool IsSecondSourceEnabled { get; set; }

    [NotNull, Column("ptzmove")]
    public bool IsPtzMoveEnabled { get; set; }

    [NotNull, Column("ptzzoom")]
    public bool IsPtzZoomEnabled { get; set; }

    [NotNull, Column("serverid")]
    public int ServerID { get; set; }

    [NotNull, Column("available")]
    public bool IsAvailable { get; set; }

    [NotNull, Column("basesourceformat")]
    public SourceFormatTypeEnum BaseSourceFormat { get; set; }

    [NotNull, Column("secondsourceformat")]
    public SourceFormatTypeEnum SecondSourceFormat { get; set; }

    [Ignore]
    public string? ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (_errorMessage != value)
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(IsSnapshotLoading));
                OnPropertyChanged(nameof(CanUseAudio));
                OnPropertyChanged(nameof(CanUsePTZ));
            }
        }
    }

    /// <summary>
    /// The error is hidden while the camera is disabled or reconnecting. A whitespace-only message
    /// is not an error here, yet it still stops IsSnapshotLoading, which tests only for null or
    /// empty.
    /// </summary>
    [Ignore]
    public bool HasError => !IsDisabled && !IsReconnecting && !string.IsNullOrWhiteSpace(ErrorMessage);

    [Ignore]
    public bool CanUseAudio => IsAudioEnabled && !HasError && !IsDisabled;

    [Ignore]
    public bool CanMovePTZ => IsPtzMoveEnabled;

    [Ignore]
    public bool CanZoomPTZ => IsPtzZoomEnabled;

    [Ignore]
    public bool CanUsePTZ => (CanMovePTZ || CanZoomPTZ) && !HasError && !IsDisabled;

    [Ignore]
    public bool IsSelectedForProfile
    {
        get => _isSelectedForProfile;
        set => SetProperty(ref _isSelectedForProfile, value);
    }

    /// <summary>
    /// Setting this to true hides a current error without clearing ErrorMessage, so the error shows
    /// again if reconnecting ends without a new frame.
    /// </summary>
    [Ignore]
    public bool IsReconnecting
    {
        get => _isReconnecting;
        set
        {
            if (_isReconnecting != value)
            {
                _isReconnecting = value;
                OnPropertyChanged(nameof(IsReconnecting));
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(IsSnapshotLoading));
                OnPropertyChanged(nameof(CanUseAudio));
                OnPropertyChanged(nameof(CanUsePTZ));
            }
        }
    }

    private string? _errorMessage;

    private bool _isSelectedForProfile;

    private bool _isReconnecting;

    [NotNull, Column("name")]
    public string Name { get; set; } = string.Empty;

    [Column("description")]
    public string Description { get; set; } = string.Empty;

    [Column("modelname")]
    public string ModelName { get; set; } = string.Empty;

    [NotNull, Column("archivestart")]
    public string ArchiveStart { get; set; } = string.Empty;

    [NotNull, Column("archiveend")]
    public string ArchiveEnd { get; set; } = string.Empty;

    [Column("snapshotupdated")]
    public DateTime SnapshotUpdated { get; set; } = DateTime.MinValue;
}
