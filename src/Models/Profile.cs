/*
 * Maps a row of the Profiles table. CameraIDs and CameraCount are marked Ignore and are not stored
 * in it. A new instance gets a fresh ProfileID and local-time Created and Updated stamps.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SQLite;

namespace MobileClientV2.Models;

[Table("Profiles")]
public class Profile
{
    [PrimaryKey, AutoIncrement]
    [Column("id")]
    public int ID { get; set; }

    [Column("profileid")]
    public Guid ProfileID { get; set; } = Guid.NewGuid();

    [NotNull]
    [Column("name")]
    public string Name { get; set; } = string.Empty;

    [Column("description")]
    public string? Description { get; set; } = string.Empty;

    [Column("common")]
    public bool IsCommon { get; set; }

    [Column("created")]
    public DateTime Created { get; set; } = DateTime.Now;

    [Column("updated")]
    public DateTime Updated { get; set; } = DateTime.Now;

    /// <summary>
    /// This is nullable, so a profile need not belong to a server.
    /// </summary>
    [Column("serverid")]
    public int? ServerID { get; set; }

    [Ignore]
    public List<Guid> CameraIDs { get; set; } = new();

    [Ignore]
    public int CameraCount { get; set; }

    /// <summary>
    /// A shared profile gets an extra localized first line; for example, a common profile with 3
    /// cameras shows the common-profile label, a newline, then the count label followed by ": 3".
    /// </summary>
    [Ignore]
    public string Subtitle => IsCommon
        ? $"{Localizer.GetString("Profile_CommonProfile")}\n{Localizer.GetString("Profile_CamerasCount")}: {CameraCount}"
        : $"{Localizer.GetString("Profile_CamerasCount")}: {CameraCount}";

    [Ignore]
    public bool CanModify => !IsCommon;
}
