/*
 * Checks that a protected service call made with no current user is rejected with
 * UnauthorizedAccessException.
 */
using System;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Dtos.PackageDtos;
using Xunit;

namespace IxvoLio.Abp.LowCode.Tests;

public class StartTests
{
    [Fact]
    public async Task A_named_policy_is_refused_without_a_signed_in_user()
    {
        await using var app = await TestApp.StartAsync(signedIn: false);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.Get<IPackageAppService>().CreateAsync(new CreatePackageDto { NameSpace = "x" }));
    }
}
