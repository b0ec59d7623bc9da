using System;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Dtos.PackageDtos;
using IxvoLio.Abp.LowCode.Dtos.GroupDtos;
using IxvoLio.Abp.LowCode.Entities;
using Volo.Abp.ObjectMapping;
using Xunit;

namespace IxvoLio.Abp.LowCode.Tests;

public class StartTests
{
    [Fact]
    public async Task Module_starts_and_maps_an_entity_to_its_dto()
    {
        await using var app = await TestApp.StartAsync();
        var dto = app.Get<IObjectMapper<LowCodeApplicationModule>>().Map<Group, GroupDto>(new Group { Code = "G1", Name = "Group", SortIndex = 3 });
        Assert.Equal(("G1", "Group", 3), (dto.Code, dto.Name, dto.SortIndex));
    }

    [Fact]
    public async Task A_named_policy_is_refused_without_a_signed_in_user()
    {
        await using var app = await TestApp.StartAsync(signedIn: false);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.Get<IPackageAppService>().CreateAsync(new CreatePackageDto { NameSpace = "x" }));
    }
}
