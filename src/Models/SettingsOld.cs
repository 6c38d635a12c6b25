/*
 * Maps a table also named Settings, but with camelCase columns and integer flags. Here Language
 * and ClientID are strings, where Settings uses an enum and a Guid. Some property names differ
 * from their columns, for example StretchCell reads streatchCell and ForceMjpegInFullScreen reads
 * forceMjpegImFullscreen.
 */
using SQLite;

namespace MobileClientV2.Models;

[Table("Settings")]
public sealed class SettingsOld
{
    [PrimaryKey, AutoIncrement, Column("id")]
    public int ID { get; set; }

    [NotNull, Column("fpsInMultiviewMode")]
    public int FpsInMultiviewMode { get; set; }

    [NotNull, Column("streatchCell")]
    public int StretchCell { get; set; }

    [NotNull, Column("showFpsInCell")]
    public int ShowFpsInCell { get; set; }

    [NotNull, Column("forceMjpegImFullscreen")]
    public int ForceMjpegInFullScreen { get; set; }

    [NotNull, Column("showFpsInCellInFullscreenView")]
    public int ShowFpsInFullScreenView { get; set; }

    [NotNull, Column("streatchCellInFullscreenView")]
    public int StretchCellInFullScreenView { get; set; }

    [NotNull, Column("loadSharedProfile")]
    public int LoadSharedProfiles { get; set; }

    [NotNull, Column("language")]
    public string Language { get; set; } = string.Empty;

    [NotNull, Column("clientId")]
    public string ClientID { get; set; } = string.Empty;
}
