// Stand-in server for the outside HTTP services that PrinoNex calls. Each service lives under its
// own path prefix and answers from what it is sent and from the files in stubs/data; nothing
// here is a canned answer. Start: dotnet run --project stubs/PrinoNex.Stubs -- --urls http://127.0.0.1:5199

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string dataFolder = Path.Combine(AppContext.BaseDirectory, "data");

app.MapGet("/health", () => "ok");
CrashReportStub.Map(app, dataFolder);
WhiteListStub.Map(app, dataFolder);
GusStub.Map(app, dataFolder);
KrsStub.Map(app, dataFolder);
NbpStub.Map(app, dataFolder);
LicenseStub.Map(app, dataFolder);
UpdateStub.Map(app, dataFolder);
GoogleStub.Map(app, dataFolder);
KsefStub.Map(app, dataFolder);

app.Run();
