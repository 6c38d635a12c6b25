/*
 * Maps rows of the table named Profile; the editable, last-shown and shared flags are integer
 * columns, and the id is not auto-incremented.
 */
using SQLite;

namespace MobileClientV2.Models;

[Table("Profile")]
public sealed class ProfileOld
{
	[PrimaryKey, Column("id")]
	public int ID { get; set; }

	[NotNull, Column("name")]
	public string Name { get; set; } = string.Empty;

	[Column("canBeEdited")]
	public int CanBeEdited { get; set; }

	[Column("isLastShown")]
	public int IsLastShown { get; set; }

	[Column("externalId")]
	public string ExternalID { get; set; }

	[Column("serverName")]
	public string ServerName { get; set; }

	[Column("isShared")]
	public int IsShared { get; set; }
}
