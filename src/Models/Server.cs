/*
 * Maps a row of the Servers table that holds connection details and an availability flag. Setters
 * normalize input: a port of zero or less becomes 11012, a null protocol becomes http and a null
 * password becomes empty. Changes in availability and in culture both raise AvailabilityText, so
 * the localized online or offline text stays current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SQLite;

namespace MobileClientV2.Models;

[Table("Servers")]
public class Server : ObservableObject
{
    const string DEFAULT_PROTOCOL = "http";
    const int DEFAULT_HTTP_PORT = 11012;

    [PrimaryKey, AutoIncrement]
    [Column("id")]
    public int ID { get; set; }

    [NotNull]
    [Column("name")]
    public string Name { get; set; } = string.Empty;

    [NotNull]
    [Column("ip")]
    public string IP { get; set; } = string.Empty;

    [NotNull]
    [Column("port")]
    public int Port
    {
        get => _port;
        // For example, assigning 0 or -1 stores 11012, and 8080 is kept as is.
        set => _port = (value <= 0) ? DEFAULT_HTTP_PORT : value;
    }

    [Column("protocol")]
    public string Protocol
    {
        get => _protocol;
        set => _protocol = value ?? DEFAULT_PROTOCOL;
    }

    [NotNull]
    [Column("username")]
    public string Username { get; set; } = string.Empty;

    [NotNull]
    [Column("password")]
    public string Password
    {
        get => _password;
        set => _password = value ?? string.Empty;
    }

    [NotNull]
    [Column("available")]
    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            // The text is announced again only when the flag really changed.
            if (SetProperty(ref _isAvailable, value))
                OnPropertyChanged(nameof(AvailabilityText));
        }
    }

    [Ignore]
    public string AvailabilityText => IsAvailable
        ? Localizer.GetString("Common_Online")
        : Localizer.GetString("Common_Offline");

    private string _password = string.Empty;
    private int _port = DEFAULT_HTTP_PORT;
    private string _protocol = DEFAULT_PROTOCOL;
    private bool _isAvailable;

    public Server()
    {
        // Each instance subscribes to the static culture event, so its text refreshes in the new
        // language.
        Localizer.CultureChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(AvailabilityText));
        };
    }
}
