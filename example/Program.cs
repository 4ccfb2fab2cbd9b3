/*
 * Runs a generic host whose only configured service is an example RabbitMQ connection manager,
 * built from the "RabbitMq" configuration section. The manager is resolved explicitly before the
 * host runs.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MileZo.MessageQueue.RabbitMq;

var builder = Host.CreateApplicationBuilder(args);
// If the "RabbitMq" section is absent, Get returns null and a default ConnectionSetting is
// registered instead.
builder.Services.AddSingleton(builder.Configuration.GetSection("RabbitMq").Get<ConnectionSetting>() ?? new ConnectionSetting());
builder.Services.AddSingleton<IRabbitConnectionManager, ExampleConnectionManager>();
using var host = builder.Build();
// Resolving the singleton constructs the manager now, rather than when something first asks for
// it.
host.Services.GetRequiredService<IRabbitConnectionManager>();
host.Run();

class ExampleConnectionManager : RabbitConnectionManager<ConnectionSetting>
{
    public ExampleConnectionManager(ConnectionSetting setting, ILogger<ExampleConnectionManager> logger, IHostApplicationLifetime lifetime)
        : base("example", setting, logger, lifetime) { }
}
