/*
 * Maps rows of the SQLite table named Camera through sqlite-net attributes. Unlike Camera, which
 * uses the Cameras table, it stores the video, audio, move and zoom flags as integer columns, the
 * archive range as two strings and the preview as a string.
 */
using SQLite;

namespace MobileClientV2.Models;

[Table("Camera")]
public sealed class CameraOld
{
	[PrimaryKey, AutoIncrement, Column("id")]
	public int ID { get; set; }

	[NotNull, Column("externalId")]
	public Guid CameraID { get; set; }

	[NotNull, Column("name")]
	public string Name { get; set; } = string.Empty;

	[NotNull, Column("enabledVideo")]
	public int IsVideoEnabled { get; set; }

	[NotNull, Column("enabledAudio")]
	public int IsAudioEnabled { get; set; }

	[NotNull, Column("archStart")]
	public string ArchStart { get; set; } = string.Empty;

	[NotNull, Column("archEnd")]
	public string ArchEnd { get; set; } = string.Empty;

	[NotNull, Column("serverId")]
	public int ServerId { get; set; }

	[Column("preview")]
	public string Preview { get; set; } = string.Empty;

	[NotNull, Column("canMove")]
	public int CanMove { get; set; }

	[NotNull, Column("canZoom")]
	public int CanZoom { get; set; }
}
