// Stands in for the Android device: the console where its user works the phone (or TV) that runs the app.
// dotnet run --project stubs/AndroidDevice -- --data <dir> [--tv] [--package <name>]; commands from standard input,
// one a line; the screen is printed after each; end of input quits. What the app writes to its console goes to the
// device log, <dir>/logcat.txt, as on Android.
using MobileClientV2.Device;

string? data = null, package = null;
var tv = false;
for (var i = 0; i < args.Length; i++)
    switch (args[i])
    {
        case "--data" when i + 1 < args.Length: data = args[++i]; break;
        case "--package" when i + 1 < args.Length: package = args[++i]; break;
        case "--tv": tv = true; break;
        default: data = null; i = args.Length; break;
    }
if (data == null)
{
    Console.Error.WriteLine("usage: AndroidDevice --data <dir> [--tv] [--package <name>]");
    return 2;
}

var screen = Console.Out;
Directory.CreateDirectory(data);
Console.SetOut(TextWriter.Synchronized(new StreamWriter(Path.Combine(data, "logcat.txt"), true) { AutoFlush = true }));
var phone = Phone.Start(data, tv, package);
screen.WriteLine(phone.Run("screen"));
while (Console.ReadLine() is { } line && line.Trim() != "quit")
    screen.WriteLine(phone.Run(line));
phone.Stop();
return 0;
