/*
 * Stand-ins for the outside servers the launcher talks to, as one small web app on loopback: the
 * FiveM game server, the server API, the CMS and the launcher update server. Each answer is
 * computed from the request and the files in data/, which are read again on every request.
 */
using PritaZo.Stubs;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = app.Configuration["DataPath"] ?? Path.Combine(app.Environment.ContentRootPath, "data");
app.MapGameServer(data);
app.MapServerApi(data);
app.MapCms(data);
app.MapUpdateServer(data);
app.Run();
