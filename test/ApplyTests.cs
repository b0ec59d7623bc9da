/*
 * Integration tests for the low-code apply services, each run against a fresh TestApp. BuildAsync
 * publishes a three-field table and creates apply k1 with an enabled group g1 and a disabled group
 * g2. It places the table in g1 with row-count rules and adds one field group whose fields carry
 * value rules, and the Setup it returns holds the ids the tests need. The tests then cover CRUD
 * and listing, structure with data, single-record checks and whole-key checks. They assert which
 * tips each input yields, and what an unknown key or the disabled group gives: null, an empty list
 * or an exception, depending on the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Dtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyFieldGroupDtos;
using IxvoLio.Abp.LowCode.Dtos.ApplyTableDtos;
using IxvoLio.Abp.LowCode.Entities;
using IxvoLio.Abp.LowCode.Enums;
using Volo.Abp;
using Xunit;

namespace IxvoLio.Abp.LowCode.Tests;

public class ApplyTests
{
    /// <summary>
    /// Ids created by BuildAsync; one test makes a copy with G1 set to G2 so that a check runs
    /// against the disabled group.
    /// </summary>
    record Setup(ApplyDto Apply, Guid G1, Guid G2, Guid TableId, Guid At, Guid Fg);

    /// <summary>
    /// A value or tip may be null: the table-level rules carry no tip, and Required needs no value.
    /// </summary>
    static Rule NewRule(VerifyType t, string v, string tip) => new() { VerifyType = t, VerifyValue = v, Tip = tip };

    // k1: g1 (on) holds ORD, 1..2 rows, rules on NAME/QTY/OK; g2 off
    static async Task<Setup> BuildAsync(TestApp app)
    {
        // Codes are given in lower case, yet the tests read them back as NAME, QTY, OK and ORD, so
        // they expect the service to upper-case codes; the speed-check messages still show the
        // lower-case ord.
        var table = await app.PublishedTableAsync("ord", ("name", FieldType.Text), ("qty", FieldType.Int), ("ok", FieldType.Boolean));
        var fields = (await app.Get<IFieldAppService>().GetListAsync(table.Id)).ToDictionary(f => f.Code, f => f.Id);
        var apply = await app.Get<IApplyAppService>().CreateAsync(new CreateOrUpdateApplyDto
        {
            ProviderKey = "k1", Name = "A",
            ApplyTableGroups = new() { new() { Name = "g1", Flag = 1 }, new() { Name = "g2", Flag = 0 } }
        });
        var g = apply.ApplyTableGroups.ToDictionary(x => x.Name, x => x.Id);
        // Table-level Greater 1 and Less 2 bound the number of rows per parent: the speed-check
        // tests expect an at-least-1 message for no rows and an at-most-2 message for three rows.
        var at = await app.Get<IApplyTableAppService>().CreateAsync(new CreateOrUpdateApplyTableDto
        {
            ApplyTableGroupId = g["g1"], TableId = table.Id,
            Rules = new() { NewRule(VerifyType.Greater, "1", null), NewRule(VerifyType.Less, "2", null) }
        });
        var fg = await app.Get<IApplyFieldGroupAppService>().CreateAsync(new CreateOrUpdateApplyFieldGroupDto { ApplyTableId = at.Id, Name = "Main", Tips = "main tips", Flag = 1 });
        async Task AddFieldAsync(string code, params Rule[] rules) =>
            await app.Get<IApplyFieldAppService>().CreateAsync(new CreateOrUpdateApplyFieldDto { ApplyFieldGroupId = fg.Id, FieldId = fields[code], Rules = rules.ToList() });
        // NAME gets one rule of each VerifyType. Its Greater rule is expected to be skipped
        // because NAME is a Text field, and the tip order in later assertions follows this rule
        // order.
        await AddFieldAsync("NAME", NewRule(VerifyType.Required, null, "name?"), NewRule(VerifyType.Regular, "^[a-z]+$", "lower"), NewRule(VerifyType.Equal, "abc", "abc"), NewRule(VerifyType.Greater, "5", "text>"));
        // Bounds are inclusive: 1 and 10 pass, 0 and 20 fail, and only 4 meets Equal.
        await AddFieldAsync("QTY", NewRule(VerifyType.Greater, "1", "qty>=1"), NewRule(VerifyType.Less, "10", "qty<=10"), NewRule(VerifyType.Equal, "4", "qty=4"));
        // Regular and Equal on the Boolean OK field are expected never to produce a tip.
        await AddFieldAsync("OK", NewRule(VerifyType.Regular, "x", "bool re"), NewRule(VerifyType.Equal, "x", "bool eq"));
        return new Setup(apply, g["g1"], g["g2"], table.Id, at.Id, fg.Id);
    }

    /// <summary>
    /// Values go in as strings. ParentId ties the row to a business key (b1, b2) that
    /// StructDataAsync and SpeedCheckDataAsync filter on.
    /// </summary>
    static async Task RowAsync(TestApp app, Guid tableId, string parent, string name, string qty) =>
        await app.Get<IDataModelAppService>().InsertAsync(tableId, new() { ["NAME"] = name, ["QTY"] = qty, ["ParentId"] = parent });

    [Fact]
    public async Task Applies_crud_key_filter_and_enabled_groups()
    {
        await using var app = await TestApp.StartAsync();
        var s = await BuildAsync(app);
        var svc = app.Get<IApplyAppService>();
        // A second apply under another key, whose only group leaves Flag unset.
        var other = await svc.CreateAsync(new CreateOrUpdateApplyDto { ProviderKey = "k2", Name = "B", ApplyTableGroups = new() { new() { Name = "x" } } });
        Assert.Equal("k1", Assert.Single((await svc.GetListAsync(new ApplyListDto { ProviderKey = "k1" })).Items).ProviderKey);
        Assert.Equal(2, (await svc.GetListAsync(new ApplyListDto())).TotalCount);
        // Unknown keys in the list are dropped; Order() makes the comparison independent of the
        // order returned.
        Assert.Equal(new[] { "k1", "k2" }, (await svc.ApplyListAsync(new[] { "k1", "k2", "zz" })).Select(a => a.ProviderKey).Order());
        // ApplyAsync returns every group, the disabled g2 included.
        Assert.Equal(2, (await svc.ApplyAsync(s.Apply.Id)).ApplyTableGroups.Count);
        // The group list by key keeps only enabled groups, and an unknown key yields null rather
        // than an empty list.
        Assert.Equal("g1", Assert.Single(await svc.AppTableGroupListAsync("k1")).Name);
        Assert.Null(await svc.AppTableGroupListAsync("zz"));
        // Updating replaces the group list: group x is gone and only y remains.
        await svc.UpdateAsync(other.Id, new CreateOrUpdateApplyDto { ProviderKey = "k2", Name = "B3", ApplyTableGroups = new() { new() { Name = "y", Flag = 1 } } });
        var got = await svc.GetAsync(other.Id);
        Assert.Equal(("B3", "y"), (got.Name, Assert.Single(got.ApplyTableGroups).Name));
        await svc.DeleteAsync(other.Id);
        Assert.Equal(1, (await svc.GetListAsync(new ApplyListDto())).TotalCount);
    }

    [Fact]
    public async Task Apply_tables_field_groups_and_fields()
    {
        await using var app = await TestApp.StartAsync();
        var s = await BuildAsync(app);
        var tables = app.Get<IApplyTableAppService>();
        var groups = app.Get<IApplyFieldGroupAppService>();
        var fields = app.Get<IApplyFieldAppService>();
        var at = await tables.ApplyTableAsync(s.At);
        // ApplyTableAsync nests the field group and its three fields.
        Assert.Equal(3, Assert.Single(at.ApplyFieldGroups).ApplyFields.Count);
        var listed = Assert.Single(await tables.TableListAsync(s.G1));
        // The listed code comes back upper-cased, with the apply table's own id and its two
        // row-count rules.
        Assert.Equal(("ORD", s.At, 2), (listed.Code, listed.ApplyTableId, listed.Rules.Count));
        // A disabled group gives an empty list here, not null as an unknown key does.
        Assert.Empty(await tables.TableListAsync(s.G2));
        Assert.Equal("Main", (await groups.ApplyFieldGroupAsync(s.Fg)).Name);
        var other = await groups.CreateAsync(new CreateOrUpdateApplyFieldGroupDto { ApplyTableId = s.At, Name = "Other", Tips = "x", Flag = 0 });
        // Flag 0 finds only the new group, ApplyTableId finds both groups, and KeyWord matches
        // Main through its Tips text "main tips".
        Assert.Equal("Other", Assert.Single((await groups.GetListAsync(new ApplyFieldGroupListDto { Flag = 0 })).Items).Name);
        Assert.Equal(2, (await groups.GetListAsync(new ApplyFieldGroupListDto { ApplyTableId = s.At })).TotalCount);
        Assert.Equal("Main", Assert.Single((await groups.GetListAsync(new ApplyFieldGroupListDto { KeyWord = "tips" })).Items).Name);
        Assert.Equal(new[] { "NAME", "OK", "QTY" }, (await fields.FieldListAsync(s.Fg)).Select(f => f.Code).Order());
        // added after publishing: unpublished
        var late = await app.Get<IFieldAppService>().CreateAsync(new() { TableId = s.TableId, Code = "late", Name = "Late", FieldType = FieldType.Text, Flag = 1 });
        var af = await fields.CreateAsync(new CreateOrUpdateApplyFieldDto { ApplyFieldGroupId = other.Id, FieldId = late.Id });
        // The group holds an apply field for the late field, yet FieldListAsync leaves it out
        // because that field was never published.
        Assert.Empty(await fields.FieldListAsync(other.Id));
        Assert.Equal(7, (await fields.UpdateAsync(af.Id, new CreateOrUpdateApplyFieldDto { ApplyFieldGroupId = other.Id, FieldId = late.Id, SortIndex = 7 })).SortIndex);
        await fields.DeleteAsync(af.Id);
        Assert.Equal("O2", (await groups.UpdateAsync(other.Id, new CreateOrUpdateApplyFieldGroupDto { ApplyTableId = s.At, Name = "O2" })).Name);
        await groups.DeleteAsync(other.Id);
        // Updating SortIndex and then deleting the only apply table leaves the list empty.
        Assert.Equal(5, (await tables.UpdateAsync(s.At, new CreateOrUpdateApplyTableDto { ApplyTableGroupId = s.G1, TableId = s.TableId, SortIndex = 5 })).SortIndex);
        await tables.DeleteAsync(s.At);
        Assert.Empty((await tables.GetListAsync(new ApplyTableListDto())).Items);
    }

    [Fact]
    public async Task Struct_data_gives_rows_and_field_groups_of_enabled_group()
    {
        await using var app = await TestApp.StartAsync();
        var s = await BuildAsync(app);
        // Two rows under different parents; only the b1 row must come back.
        await RowAsync(app, s.TableId, "b1", "abc", "4");
        await RowAsync(app, s.TableId, "b2", "zz", "3");
        var svc = app.Get<IApplyTableAppService>();
        // The result is cast to StructDataDto, asked for key k1, the enabled group and parent b1.
        var d = (StructDataDto)await svc.StructDataAsync("k1", s.G1, "b1");
        var t = Assert.Single(d.TableStructAndData);
        Assert.Equal("abc", Assert.Single(t.Data)["NAME"]);
        var fg = Assert.Single(t.FieldGroupStruct);
        // Field codes are sorted before joining, so the order in which fields are returned is not
        // asserted.
        Assert.Equal("Main:NAME,OK,QTY", fg.Name + ":" + string.Join(",", fg.FieldStruct.Select(f => f.Code).Order()));
        // Both the disabled group and an unknown key are expected to throw UserFriendlyException.
        await Assert.ThrowsAsync<UserFriendlyException>(() => svc.StructDataAsync("k1", s.G2, "b1"));
        await Assert.ThrowsAsync<UserFriendlyException>(() => svc.StructDataAsync("zz", s.G1, "b1"));
    }

    /// <summary>
    /// Checks one record against the field rules of the table as placed in G1, returning the tips
    /// of the broken rules.
    /// </summary>
    static Task<List<string>> CheckAsync(TestApp app, Setup s, Dictionary<string, object> data) =>
        app.Get<IApplyTableAppService>().CheckDataAsync(new CheckDataDto { TableGroupId = s.G1, TableId = s.TableId, Data = data });

    [Fact]
    public async Task Check_data_gives_one_tip_per_broken_rule()
    {
        await using var app = await TestApp.StartAsync();
        var s = await BuildAsync(app);
        // A record meeting every rule gives no tips; with 4 the result is empty whether or not the
        // lower-case qty key is matched to QTY.
        Assert.Empty(await CheckAsync(app, s, new() { ["NAME"] = "abc", ["qty"] = "4" }));
        // Ab1 breaks the regex and Equal, and 20 breaks Less and Equal. Greater on the Text field
        // adds nothing, and the tips follow field order, then rule order.
        Assert.Equal(new[] { "lower", "abc", "qty<=10", "qty=4" }, await CheckAsync(app, s, new() { ["NAME"] = "Ab1", ["QTY"] = "20" }));
        // Against the disabled group the result is null, although a blank NAME would break
        // Required.
        Assert.Null(await CheckAsync(app, s with { G1 = s.G2 }, new() { ["NAME"] = "" }));
    }

    [Fact]
    public async Task Speed_check_counts_rows_and_checks_each_row_naming_the_table()
    {
        await using var app = await TestApp.StartAsync();
        var s = await BuildAsync(app);
        // Three rows for b1 exceed the maximum of two; the third, with QTY 0, breaks Greater and
        // Equal.
        await RowAsync(app, s.TableId, "b1", "abc", "4");
        await RowAsync(app, s.TableId, "b1", "abc", "4");
        await RowAsync(app, s.TableId, "b1", "abc", "0");
        await RowAsync(app, s.TableId, "b2", "abc", "4");
        var svc = app.Get<IApplyTableAppService>();
        // The count message comes first, then one message per broken rule, each prefixed with the
        // table name.
        Assert.Equal(new[] { "ord table指标最多填写2条，已填写3条！", "ord table指标验证异常信息:qty>=1！", "ord table指标验证异常信息:qty=4！" }, await svc.SpeedCheckDataAsync("k1", "b1"));
        // One valid row for b2 is within 1..2 and breaks no rule.
        Assert.Empty(await svc.SpeedCheckDataAsync("k1", "b2"));
        Assert.Null(await svc.SpeedCheckDataAsync("zz", "b1"));
    }

    [Fact]
    public async Task Rules_by_verify_type_field_type_empty_value_and_row_count()
    {
        await using var app = await TestApp.StartAsync();
        var s = await BuildAsync(app);
        // each VerifyType; Greater/Less inclusive
        Assert.Equal(new[] { "abc" }, await CheckAsync(app, s, new() { ["NAME"] = "zz" }));
        Assert.Equal(new[] { "qty=4" }, await CheckAsync(app, s, new() { ["QTY"] = "1" }));
        Assert.Equal(new[] { "qty=4" }, await CheckAsync(app, s, new() { ["QTY"] = "10" }));
        Assert.Equal(new[] { "qty>=1", "qty=4" }, await CheckAsync(app, s, new() { ["QTY"] = "0" }));
        // Greater on Text, Regular/Equal on Boolean do not apply; unknown codes skipped
        Assert.Empty(await CheckAsync(app, s, new() { ["NAME"] = "abc", ["OK"] = "true", ["NOPE"] = "1" }));
        // a blank value (null, empty or white space) only meets Required; a non-number meets no bound
        Assert.Equal(new[] { "name?" }, await CheckAsync(app, s, new() { ["NAME"] = null, ["QTY"] = " ", ["OK"] = "" }));
        Assert.Equal(new[] { "qty>=1", "qty<=10", "qty=4" }, await CheckAsync(app, s, new() { ["QTY"] = "x" }));
        // rows: 0 too few, 1 and 2 within
        var svc = app.Get<IApplyTableAppService>();
        // With no b1 rows, only the minimum-count message comes back.
        Assert.Equal(new[] { "ord table指标至少填写1条，已填写0条！" }, await svc.SpeedCheckDataAsync("k1", "b1"));
        // This row has a blank QTY and no NAME: only Required on NAME fires, and one row meets the
        // minimum.
        await app.Get<IDataModelAppService>().InsertAsync(s.TableId, new() { ["QTY"] = "", ["ParentId"] = "b1" });
        Assert.Equal(new[] { "ord table指标验证异常信息:name?！" }, await svc.SpeedCheckDataAsync("k1", "b1"));
        // A second, valid row keeps the count within the maximum of two, so the tips stay the
        // same.
        await RowAsync(app, s.TableId, "b1", "abc", "4");
        Assert.Equal(new[] { "ord table指标验证异常信息:name?！" }, await svc.SpeedCheckDataAsync("k1", "b1"));
    }
}
