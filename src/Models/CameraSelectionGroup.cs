/*
 * A list of selectable cameras labelled with a server name; the constructor copies the given items
 * into the collection.
 */
using System.Collections.ObjectModel;

namespace MobileClientV2.Models;

public class CameraSelectionGroup : ObservableCollection<CameraSelectionItem>
{
    public string ServerName { get; }

    public CameraSelectionGroup(string serverName, IEnumerable<CameraSelectionItem> cameras)
        : base(cameras)
    {
        ServerName = serverName;
    }
}
