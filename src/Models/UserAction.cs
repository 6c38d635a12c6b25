/*
 * Describes a server action; although it derives from ObservableObject, none of these properties
 * raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MobileClientV2.Models;

public class UserAction : ObservableObject
{
	public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsDisabled { get; set; }
    public int ServerID { get; set; }
    public string ServerName { get; set; } = string.Empty;
}
