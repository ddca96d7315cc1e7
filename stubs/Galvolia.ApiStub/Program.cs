// STAND-IN for the account/API service: starts the in-memory stub on the URL given as the first
// argument, else on GALVOLIA_API_URL, else on http://127.0.0.1:5080.
using Galvolia.ApiStub;

string url = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("GALVOLIA_API_URL") ?? "http://127.0.0.1:5080";
var app = ApiStub.Create(url);
Console.WriteLine($"Galvolia API stub listening on {url}");
app.Run();
