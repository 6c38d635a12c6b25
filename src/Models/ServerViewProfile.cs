/*
 * A plain named list of camera Guids tied to a server ID.
 */
namespace MobileClientV2.Models;

public class ServerViewProfile
{
	public Guid ID { get; set; }

	public int ServerID { get; set; }

	public string Name { get; set; } = string.Empty;

	public List<Guid> CameraIDs { get; set; } = new();
}
