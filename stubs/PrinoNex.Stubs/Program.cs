// Stand-in server for the outside HTTP services that PrinoNex calls. Each service lives under its
// own path prefix and answers from what it is sent and from the files in stubs/data; nothing
// here is a canned answer. Start: dotnet run --project stubs/PrinoNex.Stubs -- --urls http://127.0.0.1:5199

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string dataFolder = Path.Combine(AppContext.BaseDirectory, "data");

app.MapGet("/health", () => "ok");
KsefStub.Map(app, dataFolder);

app.Run();
