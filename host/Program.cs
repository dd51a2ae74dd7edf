/*
 * Builds the ABP application on Autofac, runs authentication before authorization, maps
 * controllers, and initializes every module before serving requests.
 */
using Jalrizo.Esc;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseAutofac();
builder.Services.ReplaceConfiguration(builder.Configuration);
var application = await builder.Services.AddApplicationAsync<EscHttpApiHostModule>();
var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
await application.InitializeAsync(app.Services);
await app.RunAsync();

public partial class Program;
