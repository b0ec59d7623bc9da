/*
 * Exercises the catalogue services against a fresh TestApp per test: each test resolves app
 * services, creates groups, package groups, packages, tables, fields or designs, then checks
 * listing, filtering, sorting, paging, lookups, duplicate refusal, publishing and design
 * versioning. Joined flattens results into comma-separated values, so one assertion checks both
 * which records come back and their order. The expected strings show that codes and namespaces
 * come back upper-cased, and lookups given mixed case still match. Nothing is shared between
 * tests; each disposes its own app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Dtos.DesignDtos;
using IxvoLio.Abp.LowCode.Dtos.FieldDtos;
using IxvoLio.Abp.LowCode.Dtos.GroupDtos;
using IxvoLio.Abp.LowCode.Dtos.PackageDtos;
using IxvoLio.Abp.LowCode.Dtos.TableDtos;
using IxvoLio.Abp.LowCode.Enums;
using Volo.Abp;
using Xunit;

namespace IxvoLio.Abp.LowCode.Tests;

public class CatalogueTests
{
    /// <summary>
    /// Joins the projected values with commas and no spaces, so an empty sequence yields an empty
    /// string and any change in order fails the comparison; for example codes kid and child read
    /// "KID,CHILD" once the service has upper-cased them.
    /// </summary>
    static string Joined<T>(IEnumerable<T> xs, Func<T, string> f) => string.Join(",", xs.Select(f));

    /// <summary>
    /// Builds three groups: ROOT (SortIndex 5) with children CHILD (2) and KID (1), so the default
    /// listing runs by ascending SortIndex as KID,CHILD,ROOT.
    /// </summary>
    [Fact]
    public async Task Groups_lists_and_find()
    {
        await using var app = await TestApp.StartAsync();
        var s = app.Get<IGroupAppService>();
        var root = await s.CreateAsync(new() { Code = "root", Name = "Root", Flag = 1, Category = 2, GroupType = 3, SortIndex = 5 });
        var child = await s.CreateAsync(new() { ParentId = root.Id, Code = "child", Name = "Child", SortIndex = 2 });
        await s.CreateAsync(new() { ParentId = root.Id, Code = "kid", Name = "Second", Flag = 1, SortIndex = 1 });
        async Task<string> ListAsync(GroupListDto i) => Joined((await s.GetListAsync(i)).Items, g => g.Code);
        Assert.Equal("KID,CHILD,ROOT", await ListAsync(new()));
        Assert.Equal("KID,CHILD", await ListAsync(new() { ParentId = root.Id }));
        // Filter text is matched against more than the code: "child" hits CHILD, while "Sec" hits
        // only KID through its name Second.
        Assert.Equal("CHILD", await ListAsync(new() { Filter = "child" }));
        Assert.Equal("KID", await ListAsync(new() { Filter = "Sec" }));
        Assert.Equal("ROOT", await ListAsync(new() { Category = 2, GroupType = 3 }));
        // Name descending gives Second, Root, Child, hence KID,ROOT,CHILD rather than the
        // SortIndex order.
        Assert.Equal("KID,ROOT,CHILD", await ListAsync(new() { Sorting = "Name desc" }));
        // Skipping one and taking one from the default order KID,CHILD,ROOT leaves CHILD.
        Assert.Equal("CHILD", await ListAsync(new() { SkipCount = 1, MaxResultCount = 1 }));
        // GetAllListAsync returns a plain sequence with no paging; Flag 1 keeps KID and ROOT in
        // SortIndex order.
        Assert.Equal("KID,ROOT", Joined(await s.GetAllListAsync(new() { Flag = 1 }), g => g.Code));
        // Lookup is scoped to the parent: a null parent searches only top-level groups, so child
        // is found under ROOT's id but not with null.
        Assert.Equal(root.Id, (await s.FindAsync(null, "Root")).Id);
        Assert.Equal(child.Id, (await s.FindAsync(root.Id, "child")).Id);
        Assert.Null(await s.FindAsync(null, "child"));
    }

    [Fact]
    public async Task Package_groups_check_and_list()
    {
        await using var app = await TestApp.StartAsync();
        var s = app.Get<IPackageGroupAppService>();
        var on = await s.CreateAsync(new() { Name = "Retail", Flag = 1 });
        var off = await s.CreateAsync(new() { Name = "Wholesale", Flag = 0 });
        Assert.Equal(2, (await s.GetListAsync(new())).TotalCount);
        Assert.Equal("Wholesale", (await s.GetListAsync(new() { Flag = 0 })).Items.Single().Name);
        // KeyWord matches part of the name, as "tai" finds Retail.
        Assert.Equal("Retail", (await s.GetListAsync(new() { KeyWord = "tai" })).Items.Single().Name);
        // CheckAsync is true only for an existing group whose Flag is 1; a disabled group and an
        // unknown id both give false.
        Assert.Equal((true, false, false), (await s.CheckAsync(on.Id), await s.CheckAsync(off.Id), await s.CheckAsync(Guid.NewGuid())));
        Assert.Equal("Retail", (await s.PackageGroupAsync(on.Id)).Name);
        Assert.Equal("Retail", Joined(await s.List(1), g => g.Name));
        // List takes a flag value: 1 keeps only enabled groups, while -1 returns both, so -1
        // applies no flag filter.
        Assert.Equal(2, (await s.List(-1)).Count);
    }

    [Fact]
    public async Task Packages_filters_exist_and_find()
    {
        await using var app = await TestApp.StartAsync();
        var g = await app.Get<IGroupAppService>().CreateAsync(new() { Code = "g" });
        var s = app.Get<IPackageAppService>();
        var sales = await s.CreateAsync(new() { NameSpace = "sales", GroupId = g.Id, Flag = 1 });
        await s.CreateAsync(new() { Name = "Stock", NameSpace = "Stock", Flag = 0 });
        // The group's code is appended when the package carries a loaded Group, so SALESG is sales
        // in group G and STOCK is a package with no group.
        async Task<string> ListAsync(PackageListDto i) => Joined((await s.GetListAsync(i)).Items, p => p.NameSpace + p.Group?.Code);
        // The namespace filter ignores case: "SALES" and "Sto" each find one package.
        Assert.Equal("SALESG", await ListAsync(new() { Filter = "SALES" }));
        Assert.Equal("STOCK", await ListAsync(new() { Filter = "Sto" }));
        Assert.Equal("STOCK", await ListAsync(new() { Flag = 0 }));
        Assert.Equal("SALESG", await ListAsync(new() { GroupId = g.Id }));
        // ExistAsync and FindAsync compare namespaces without regard to case; an absent namespace
        // gives false and null rather than an exception.
        Assert.Equal((true, false), (await s.ExistAsync("SaLeS"), await s.ExistAsync("none")));
        Assert.Equal(sales.Id, (await s.FindAsync("sAlEs")).Id);
        Assert.Null(await s.FindAsync("none"));
    }

    [Fact]
    public async Task Table_groups_enabled_among_ids_or_null()
    {
        await using var app = await TestApp.StartAsync();
        var s = app.Get<ITableGroupAppService>();
        var on = await s.CreateAsync(new() { Name = "Main", Flag = 1 });
        var off = await s.CreateAsync(new() { Name = "Off", Flag = 0 });
        // Duplicate and disabled ids are dropped: on.Id twice plus off.Id yields Main once.
        Assert.Equal("Main", Joined(await s.TableGroupListAsync(new[] { on.Id, off.Id, on.Id }), g => g.Name));
        // With no enabled group among the ids the result is null, not an empty list.
        Assert.Null(await s.TableGroupListAsync(new[] { off.Id }));
    }

    [Fact]
    public async Task Tables_lookups_and_publish_builds_the_store()
    {
        await using var app = await TestApp.StartAsync();
        var g = await app.Get<IGroupAppService>().CreateAsync(new() { Code = "g" });
        var pkg = await app.Get<IPackageAppService>().CreateAsync(new() { NameSpace = "sales" });
        var s = app.Get<ITableAppService>();
        var order = await s.CreateAsync(new() { PackageId = pkg.Id, Code = "order", GroupId = g.Id });
        var line = await s.CreateAsync(new() { PackageId = pkg.Id, Code = "line", Category = 2 });
        async Task<string> ListAsync(TableListDto i) => Joined((await s.GetListAsync(i)).Items, t => t.Code + t.Group?.Code);
        // Category 2 keeps LINE only; with GroupId and WithDetail the Group is loaded, so ORDER
        // renders as ORDERG.
        Assert.Equal("LINE", await ListAsync(new() { Category = 2 }));
        Assert.Equal("ORDERG", await ListAsync(new() { GroupId = g.Id, WithDetail = true }));
        Assert.Equal("LINE,ORDER", Joined(await s.GetAllListAsync(new() { PackageId = pkg.Id, Sorting = "Code" }), t => t.Code));
        Assert.Equal(2, (await s.GetListAsync(pkg.Id)).Count);
        Assert.Equal("LINE,ORDER", Joined(await s.GetListAsync(new List<Guid> { line.Id, order.Id }), t => t.Code));
        // Tables are found by package id and code, or by package namespace and code in any casing,
        // as "Sales" with "line" shows.
        Assert.Equal(order.Id, (await s.GetAsync(pkg.Id, "ORDER")).Id);
        Assert.Equal(line.Id, (await s.FindAsync(pkg.Id, "LINE")).Id);
        Assert.Equal(line.Id, (await s.FindAsync("Sales", "line")).Id);
        Assert.True(await s.ExistAsync(pkg.Id, "LINE"));
        var fs = app.Get<IFieldAppService>();
        var f = await fs.CreateAsync(new() { TableId = order.Id, Code = "name" });
        // Publishing builds the data store from the table's fields, after which rows keyed by
        // field code can be written and read, and both the table and its field are marked
        // Published.
        await s.PublishAsync(order.Id);
        var r = app.Get<IDataModelAppService>();
        await r.InsertAsync(order.Id, new() { ["NAME"] = "x" });
        Assert.Equal("x", (await r.GetListAsync(order.Id)).Single()["NAME"]);
        Assert.True((await s.GetAsync(order.Id)).Published && (await fs.GetAsync(f.Id)).Published);
    }

    [Fact]
    public async Task Fields_filters_and_lookups()
    {
        await using var app = await TestApp.StartAsync();
        var g = await app.Get<IGroupAppService>().CreateAsync(new() { Code = "g" });
        var t = await app.PublishedTableAsync("order");
        var t2 = await app.PublishedTableAsync("line", ("code", FieldType.Text));
        var s = app.Get<IFieldAppService>();
        var name = await s.CreateAsync(new() { TableId = t.Id, Code = "name", Flag = 1, SortIndex = 2, GroupId = g.Id });
        var qty = await s.CreateAsync(new() { TableId = t.Id, Code = "qty", SortIndex = 1 });
        async Task<string> ListAsync(FieldListDto i) => Joined((await s.GetListAsync(i)).Items, x => x.Code + x.Group?.Code);
        // Flag 0 keeps only QTY, so NAME (Flag 1) and the helper-made CODE field on the second
        // table are excluded.
        Assert.Equal("QTY", await ListAsync(new() { Flag = 0 }));
        Assert.Equal("QTY", await ListAsync(new() { Filter = "qty" }));
        // Filter text also matches field names; the export tests show helper-made fields named as
        // their code followed by " name", so "code name" finds CODE alone.
        Assert.Equal("CODE", await ListAsync(new() { Filter = "code name" }));
        Assert.Equal("NAMEG,QTY", await ListAsync(new() { TableId = t.Id }));
        Assert.Equal("NAMEG", await ListAsync(new() { GroupId = g.Id }));
        // Existence is checked within one table: QTY exists on the order table but not on line.
        Assert.Equal((true, false), (await s.ExistAsync(t.Id, "qty"), await s.ExistAsync(t2.Id, "qty")));
        Assert.Equal(qty.Id, (await s.GetAsync(t.Id, "Qty")).Id);
        Assert.Equal("G", (await s.FindAsync(t.Id, "name")).Group.Code);
        // The per-table list is ordered by SortIndex, QTY (1) before NAME (2); the id list skips
        // the unknown Guid instead of failing.
        Assert.Equal("QTY,NAME", Joined(await s.GetListAsync(t.Id), f => f.Code));
        Assert.Equal("NAME,QTY", Joined(await s.GetListAsync(new List<Guid> { name.Id, Guid.NewGuid(), qty.Id }), f => f.Code));
    }

    [Fact]
    public async Task Designs_save_publish_get_and_list()
    {
        await using var app = await TestApp.StartAsync();
        var s = app.Get<IDesignAppService>();
        var id = Guid.NewGuid();
        var v1 = await s.SaveAsync(new() { TableId = id, Code = "form", Content = "v1" });
        var v2 = await s.PublishAsync(new CreateDesignDto { TableId = id, Code = "form", Content = "v2" });
        Assert.Equal((1, false, 2, true, true), (v1.Version, v1.Published, v2.Version, v2.Published, v2.IsLatest));
        // Publishing the older version by id marks version 1 published but leaves IsLatest with
        // version 2.
        var p1 = await s.GetAsync((await s.PublishAsync(v1.Id)).Id);
        Assert.Equal((1, true, false), (p1.Version, p1.Published, p1.IsLatest));
        // IsLatest follows the highest version, not the publish order, so v1 stays False.
        Assert.Equal("v1False,v2True", Joined((await s.GetListAsync(new() { Sorting = "Version" })).Items, d => d.Content + d.IsLatest));
    }

    [Fact]
    public async Task Duplicates_refused_only_within_parent()
    {
        await using var app = await TestApp.StartAsync();
        static async Task<string> ErrorMessageAsync(Func<Task> f) => (await Assert.ThrowsAsync<UserFriendlyException>(f)).Message;
        var p = app.Get<IPackageAppService>();
        await p.CreateAsync(new() { NameSpace = "sales" });
        // Uniqueness is checked after upper-casing, so "Sales" collides with sales and the message
        // shows SALES.
        Assert.Equal("NameSpace [SALES] is exist", await ErrorMessageAsync(() => p.CreateAsync(new() { NameSpace = "Sales" })));
        var t = await app.PublishedTableAsync("order", ("name", FieldType.Text));
        var t2 = await app.PublishedTableAsync("line");
        var ts = app.Get<ITableAppService>();
        // PublishedTableAsync gives each table its own package, so order is refused in the first
        // table's package but accepted in the second's; field codes are likewise unique only
        // within one table.
        Assert.Equal("Code Is Exist", await ErrorMessageAsync(() => ts.CreateAsync(new() { PackageId = t.PackageId, Code = "Order" })));
        Assert.Equal("ORDER", (await ts.CreateAsync(new() { PackageId = t2.PackageId, Code = "order" })).Code);
        var fs = app.Get<IFieldAppService>();
        Assert.Equal("code [NAME] is exist", await ErrorMessageAsync(() => fs.CreateAsync(new() { TableId = t.Id, Code = "Name" })));
        Assert.Equal("NAME", (await fs.CreateAsync(new() { TableId = t2.Id, Code = "name" })).Code);
    }

    [Fact]
    public async Task Unset_list_filters_are_skipped()
    {
        await using var app = await TestApp.StartAsync();
        await app.PublishedTableAsync("a", ("x", FieldType.Text));
        await app.PublishedTableAsync("b");
        // Two helper tables give two packages and two tables, and only table a has a field, so
        // empty filter DTOs count 2, 2 and 1.
        Assert.Equal((2L, 2L, 1L), ((await app.Get<IPackageAppService>().GetListAsync(new())).TotalCount,
            (await app.Get<ITableAppService>().GetListAsync(new TableListDto())).TotalCount, (await app.Get<IFieldAppService>().GetListAsync(new FieldListDto())).TotalCount));
    }

    [Fact]
    public async Task Design_versions_count_per_table_and_code()
    {
        await using var app = await TestApp.StartAsync();
        var s = app.Get<IDesignAppService>();
        var (t1, t2, v) = (Guid.NewGuid(), Guid.NewGuid(), new List<int>());
        // Saving (t1,a) three times yields 1, 2, 3 while (t1,b) and (t2,a) each start at 1, giving
        // 1,2,1,1,3; one latest version remains per table and code pair, three in all.
        foreach (var (t, c) in new[] { (t1, "a"), (t1, "a"), (t1, "b"), (t2, "a"), (t1, "a") })
            v.Add((await s.SaveAsync(new() { TableId = t, Code = c })).Version);
        Assert.Equal("1,2,1,1,3", string.Join(",", v));
        Assert.Equal(3, (await s.GetListAsync(new())).Items.Count(d => d.IsLatest));
    }
}
