/*
 * Registers the domain services, the file helper and the external clients. It also configures the
 * typed HttpClient that PlugStorage uses. The HTTP setup fixes the protocol at HTTP/1.1, asks for
 * compressed responses and decompresses them automatically. It also bounds the connect time, the
 * total request time, and how long pooled connections and handlers live.
 */
using AlmeRa.Domain.Enums;
using AlmeRa.Domain.Interfaces.Infrastructure.Helpers;
using AlmeRa.Domain.Interfaces.Services;
using AlmeRa.Domain.Interfaces.Services.CAFISIST;
using AlmeRa.Domain.Interfaces.Services.ESIST;
using AlmeRa.Domain.Services;
using AlmeRa.Domain.Services.ESIST;
using AlmeRa.Infrastructure.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net;
using System.Net.Http;
using AlmeRa.Domain.Interfaces.Infrastructure.External.Dravavan_Controle;
using AlmeRa.Domain.Interfaces.Infrastructure.External.PlugStorage;
using AlmeRa.Infrastructure.External.Dravavan_Controle;
using AlmeRa.Infrastructure.External.PlugStorage;
using AlmeRa.Domain.Interfaces.Database.Repository.ESIST;
using AlmeRa.Database.Repository.ESIST;

namespace AlmeRa.CrossCutting
{
    public static class ConfigureService
    {
        public static void Config(IServiceCollection services)
        {
            services.AddScoped<INFeService, NFeService>();
            services.AddScoped<ICCeService, CCeService>();
            services.AddScoped<INFCeService, NFCeService>();
            services.AddScoped<IHealthcheckService, HealthcheckService>();

            // The factory resolves ILogHelper from the container, so an ILogHelper registration
            // must exist by the time IFileHelper is first resolved.
            services.AddSingleton<IFileHelper>(sp => new FileHelper(sp.GetRequiredService<ILogHelper>()));

            services.AddScoped<IDravavanControle,DravavanControle>();

            // Each request has a 90-second total limit, while opening a connection has its own
            // 15-second limit. Handlers are recycled every five minutes and pooled connections
            // every ten, so DNS changes are eventually picked up.
            services.AddHttpClient<IPlugStorage, PlugStorage>(client =>
            {
                client.Timeout = TimeSpan.FromSeconds(90);
                client.DefaultRequestVersion = HttpVersion.Version11;                    // força HTTP/1.1
                client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;   // não sobe para 2/3
                // These headers pair with AutomaticDecompression below, so PlugStorage receives
                // already decompressed bodies.
                client.DefaultRequestHeaders.AcceptEncoding.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("gzip"));
                client.DefaultRequestHeaders.AcceptEncoding.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("deflate"));
            }).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                UseProxy = false,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                ConnectTimeout = TimeSpan.FromSeconds(15),
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                KeepAlivePingDelay = TimeSpan.FromSeconds(30),
                KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
                KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always
            }).SetHandlerLifetime(TimeSpan.FromMinutes(5));
        }
    }
}
