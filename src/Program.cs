/*
 * Starts the Blazor WebAssembly client. It creates the host builder and has Startup register the
 * authorization, state, helper and local-storage services. It then mounts App on the "app" element
 * and adds one HttpClient rooted at the host's base address before building and running the host.
 */
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using NotesOnline.Client.Helper;
using NotesOnline.Client.State;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace NotesOnline.Client
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = WebAssemblyHostBuilder.CreateDefault(args);

            Startup.ConfigureServices(builder.Services);
            builder.RootComponents.Add<App>("app");

            builder.Services.AddSingleton(new HttpClient
            {
                BaseAddress = new Uri(builder.HostEnvironment.BaseAddress)
            });

            await builder.Build().RunAsync();
        }
    }

    public static class Startup
    {
        public static void ConfigureServices(IServiceCollection services)
        {
            services.AddOptions();
            services.AddAuthorizationCore();
            services.AddScoped<ServerAuthenticationStateProvider>();
            // Resolves the base AuthenticationStateProvider to the same scoped
            // ServerAuthenticationStateProvider instance, so components reading auth state and
            // code updating it share one object.
            services.AddScoped<AuthenticationStateProvider>(provider => provider.GetRequiredService<ServerAuthenticationStateProvider>());
            services.AddScoped<DeviceState>();
            services.AddScoped<AuthHttpClientHelper>();
            services.AddBlazoredLocalStorage();
        }
    }
}
