/*
 * Maps a CameraProfile row that links a camera to a profile at a position; its id is not
 * auto-incremented.
 */
using SQLite;

namespace MobileClientV2.Models;

[Table("CameraProfile")]
public sealed class CameraProfileOld
{
	[PrimaryKey, Column("id")]
	public int ID { get; set; }

	[Column("positionInProfile")]
	public int PositionInProfile { get; set; }

	[Column("cameraId")]
	public int CameraID { get; set; }

	[Column("profileId")]
	public int ProfileID { get; set; }
}
