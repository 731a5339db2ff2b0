// Stand-in for the translation server (IClientService over HTTP/2 on grpcPort) and the chat
// web app (HTTP/1.1 on webPort), both on loopback, with the accounts of users.json.
using Core.ClientService.DataContract;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetRpc.Grpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClientServiceHost
{
    public record ChatAccount(string Account, string Password);

    public static class ServiceHost
    {
        public static WebApplication Create(int grpcPort, int webPort)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.ListenLocalhost(grpcPort, o => o.Protocols = HttpProtocols.Http2);
                kestrel.ListenLocalhost(webPort, o => o.Protocols = HttpProtocols.Http1);
            });
            var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
            var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")), json);
            var service = new ClientService(users);
            builder.Services.AddGrpc(o =>
            {
                o.MaxReceiveMessageSize = null;
                o.MaxSendMessageSize = null;
            });
            builder.Services.AddSingleton(new NetRpcService(typeof(IClientService), service));
            var app = builder.Build();
            app.MapGrpcService<NetRpcService>();
            app.MapPost("/api/chat-url", (ChatAccount body, HttpRequest request) => service.FindAccount(body.Account, body.Password) != null
                ? Results.Text($"{request.Scheme}://{request.Host}/chat/{Guid.NewGuid():N}")
                : Results.Unauthorized());
            return app;
        }
    }
}
