// Starts the stand-ins for Odoo with the garnotra_report module, the licence server and the
// template library on one address:
//   dotnet run --project stubs/Servers -- [URL] [--odoo 17|18|19|20|16] [--no-module]
// URL defaults to http://127.0.0.1:8069/; --odoo picks the version Odoo reports (16 to see it
// refused); --no-module answers as an Odoo without garnotra_report installed.
using GalroRio.Stubs;

var url = args.FirstOrDefault(a => a.Contains("://")) ?? "http://127.0.0.1:8069/";
int i = Array.IndexOf(args, "--odoo");
int version = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 18;
bool module = !args.Contains("--no-module");
using var server = StubServer.Start(url, version, module);
Console.WriteLine($"Odoo {version}.0{(module ? " with garnotra_report" : " without garnotra_report")}: {server.Url}  (database demo, login admin / admin)");
Console.WriteLine($"OBRD_LICENSE_SERVER={server.Url.TrimEnd('/')}");
Console.WriteLine($"OBRD_LIBRARY_URL={server.Url}library.json");
Console.WriteLine("Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
