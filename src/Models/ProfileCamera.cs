/*
 * Maps one ProfileCameras row that places a camera of a server into a profile, with SortOrder
 * giving its position; all of these columns are required.
 */
using SQLite;

namespace MobileClientV2.Models;

[Table("ProfileCameras")]
public class ProfileCamera
{
    [PrimaryKey, AutoIncrement]
    [Column("id")]
    public int ID { get; set; }

    [NotNull]
    [Column("profileid")]
    public int ProfileID { get; set; }

    [NotNull]
    [Column("cameraid")]
    public int CameraID { get; set; }

    [NotNull]
    [Column("serverid")]
    public int ServerID { get; set; }

    [NotNull]
    [Column("sortorder")]
    public int SortOrder { get; set; }
}
