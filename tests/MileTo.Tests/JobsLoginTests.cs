/*
 * Walks the PIN sign-in flow on a fresh backend. The first account becomes admin, and a second
 * first-user call is refused. The admin creates an estimator after a weak PIN is rejected, and
 * repeated failed sign-ins lock the account.
 */
using Xunit;

namespace MileTo.Tests;

public class JobsLoginTests
{
    [Fact]
    public async Task UserCreated_SignsInWithItsPin_AWrongPinIsRefused_AndFiveLockTheAccount()
    {
        using var backend = JobsKit.Backend();
        var auth = backend.Get<IAuthService>();
        Assert.True(auth.IsFirstUser());
        var admin = await auth.CreateFirstUserAsync("admin@obra.cl", "2580", "Ana Pérez");
        Assert.Equal(UserRole.Admin, admin.Value!.Account.Role);
        Assert.Equal(AuthError.UsersAlreadyExist, (await auth.CreateFirstUserAsync("otro@obra.cl", "2580", "Otro")).Error);
        Assert.Equal(AuthAdminError.WeakPin, (await auth.CreateUserAsync("luis@obra.cl", "1234", "Luis", UserRole.Estimator, "admin@obra.cl")).Error);
        Assert.True((await auth.CreateUserAsync("luis@obra.cl", "4739", "Luis Soto", UserRole.Estimator, "admin@obra.cl")).IsSuccess);

        var signedIn = await auth.LoginAsync("luis@obra.cl", "4739", remember: false);
        Assert.True(signedIn.IsSuccess);
        Assert.Equal(("Luis Soto", UserRole.Estimator), (signedIn.Value!.Account.DisplayName, signedIn.Value.Account.Role));

        // This wrong PIN is the first failed attempt on this account.
        Assert.Equal(AuthError.InvalidCredentials, (await auth.LoginAsync("luis@obra.cl", "4738", false)).Error);
        Assert.Equal(AuthError.UserNotFound, (await auth.LoginAsync("nadie@obra.cl", "4739", false)).Error);
        // Four more wrong PINs make five, after which even the correct PIN is refused as locked.
        for (var i = 0; i < 4; i++)
            await auth.LoginAsync("luis@obra.cl", "0000", false);
        Assert.Equal(AuthError.AccountLocked, (await auth.LoginAsync("luis@obra.cl", "4739", false)).Error);
    }
}
