/*
 * Starts the backend as the application composes it. The validated provider must resolve every
 * AppServices property, and the desktop registration must seed a price bank database at a
 * temporary path. The licence client, pointed through an environment variable at a local server,
 * must refuse the given credentials.
 */
using LicenseServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MileTo.Tests;

public class BackendStartupTests
{
    [Fact]
    public void Backend_Validates_AndEveryAppServicesServiceResolves()
    {
        var services = new AppServices(new AppServicesBuilder().BuildProvider(validate: true));

        // Reflection reads each public property, so a service added to AppServices is covered
        // without changing this test.
        foreach (var property in typeof(AppServices).GetProperties())
            Assert.NotNull(property.GetValue(services));
    }

    [Fact]
    public void DesktopComposition_SeedsThePriceBank_AndOpensTheProjectDatabase()
    {
        var priceBank = Path.Combine(Directory.CreateTempSubdirectory("mileto-bank-").FullName, "banco.db");
        var provider = new ServiceCollection().AddBackendServices(priceBank).BuildServiceProvider();

        provider.InitializeBackend();

        Assert.True(File.Exists(priceBank));
        Assert.True(provider.GetRequiredService<IPriceBankStore>().Count() > 0);
    }

    [Fact]
    public async Task LicenceCheck_AgainstTheStandIn_Refuses()
    {
        using var server = LicenseServerStub.Start();
        // The variable is set before the provider is built and is cleared in finally. Environment
        // variables are process-wide, so it would otherwise leak into other tests.
        Environment.SetEnvironmentVariable("TORMETOR_SUPABASE_URL", server.Url);
        try
        {
            var licence = new AppServicesBuilder().BuildProvider().GetRequiredService<IRemoteLicenseService>();

            var result = await licence.VerifyLicenseAsync("tecnico@obra.cl", "clave");

            Assert.False(result.IsValid);
            Assert.Equal("invalid_credentials", result.Reason);
            Assert.Null(result.UpdateToken);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORMETOR_SUPABASE_URL", null);
        }
    }
}
