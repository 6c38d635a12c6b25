/*
 * Groups cameras under a server; Cameras returns the group itself, and ServerName is empty while
 * Server is null.
 */
using System.Collections.ObjectModel;

namespace MobileClientV2.Models;

public class ServerCameraGroup : ObservableCollection<Camera>
{
    public string ServerName => Server?.Name ?? string.Empty;
    public ObservableCollection<Camera> Cameras => this;

    public Server Server { get; set; } = null!;
}
