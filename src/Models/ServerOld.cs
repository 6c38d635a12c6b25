/*
 * Maps rows of the table named Server with the same normalizing setters as Server: a port of zero
 * or less becomes 11012, a null protocol becomes http and a null password becomes empty. It keeps
 * the user name in a login column and has no availability flag.
 */
using SQLite;

namespace MobileClientV2.Models;

[Table("Server")]
public sealed class ServerOld
{
	const string DEFAULT_PROTOCOL = "http";
	const int DEFAULT_HTTP_PORT = 11012;

	[PrimaryKey, AutoIncrement, Column("id")]
	public int ID { get; set; }

	[NotNull, Column("name")]
	public string Name { get; set; } = string.Empty;

	[NotNull, Column("ip")]
	public string IP { get; set; } = string.Empty;

	[NotNull, Column("port")]
	public int Port
	{
		get => _port;
		set
		{
			// For example, 0 stores 11012, and 8080 is kept.
			if (value <= 0)
				_port = DEFAULT_HTTP_PORT;
			else
				_port = value;
		}
	}

	[Column("protocol")]
	public string Protocol
	{
		get => _protocol;
		set => _protocol = value ?? DEFAULT_PROTOCOL;
	}

	[NotNull, Column("login")]
	public string Login { get; set; } = string.Empty;

	[NotNull, Column("password")]
	public string Password
	{
		get => _password;
		set => _password = value ?? string.Empty;
	}

	private string _password = string.Empty;

	private int _port = DEFAULT_HTTP_PORT;
	private string _protocol = DEFAULT_PROTOCOL;
}
