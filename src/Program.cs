/*
 * Builds a service container with console logging at Debug level, resolves AuthenticationProgram
 * and runs the login flow once for the configured target location.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace DelegatedAuthenication
{
    public static class Program
    {
        public static async Task Main()
        {
            var services = new ServiceCollection()
                .AddLogging(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Debug))
                .AddSingleton<AuthenticationProgram>()
                .BuildServiceProvider();

            using var scope = services.CreateScope();
            var program = scope.ServiceProvider.GetRequiredService<AuthenticationProgram>();
            await program.AuthenticateAndNavigateAsync(Configuration.targetLocation);
        }
    }
}
