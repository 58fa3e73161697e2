/*
 * Hosts the controllers on the loopback address only, at ConnectionInfo.port, with CalmeniaService
 * running in the background; configuration reaches ConnectionInfo and CalmeniaLogger before
 * anything else is built, and every request passes the logging middleware before routing.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using ServiceAPI;
using ServiceAPI.Elvinix.Helpers;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
ConnectionInfo.Configuration = builder.Configuration;
CalmeniaLogger.Configure(builder.Configuration);
// The scale's reader threads decode code page 1256 before any request registers it.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
builder.WebHost.UseUrls("http://127.0.0.1:" + ConnectionInfo.port);
builder.Services.AddControllers();
builder.Services.AddHostedService<CalmeniaService>();

var app = builder.Build();
app.UseMiddleware<CalmeniaHttpLoggingMiddleware>();
app.MapControllers();
app.Run();
