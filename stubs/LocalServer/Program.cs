// LocalServer: one program on https://localhost:5001 that the client talks to instead of the real
// services. SignIn.cs is a plain stand-in for the Auth0 tenant; Api.cs is a small working replacement
// of the ZalvaNex API, kept in memory. Start it before the client: dotnet run --project stubs/LocalServer
using System.Text.Json.Serialization;
using LocalServer;
using ZalvaNex.WindowsClient.ApiClients;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options =>
    options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var settings = builder.Configuration.GetSection("LocalServer");
var user = settings.GetSection("User").Get<UserModel>()
    ?? throw new InvalidOperationException("LocalServer:User is missing from the settings.");

var app = builder.Build();
var signIn = new SignIn(settings["ClientId"] ?? "", user);
signIn.Map(app);
new Api(signIn, user, settings["RtmpUrl"] ?? "").Map(app);
app.Run();
