/*
 * Starts the host module on a per-run temporary folder and exposes its services for tests. Every
 * distributed event is recorded into one shared list, and PublishedTableAsync builds ready-to-use
 * tables. Disposing shuts the app down and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IxvoLio.Abp.LowCode.Dtos.FieldDtos;
using IxvoLio.Abp.LowCode.Dtos.PackageDtos;
using IxvoLio.Abp.LowCode.Dtos.TableDtos;
using IxvoLio.Abp.LowCode.Enums;
using IxvoLio.Abp.LowCode.Host;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EventBus.Distributed;

namespace IxvoLio.Abp.LowCode.Tests;

/// <summary>The module as the host joins it, on the host's settings, with a fresh database and blob folder.</summary>
public sealed class TestApp : IAsyncDisposable
{
    private readonly IAbpApplicationWithInternalServiceProvider _app;
    public List<object> Events { get; }
    public string Folder { get; }

    private TestApp(IAbpApplicationWithInternalServiceProvider app, string folder, List<object> events)
    {
        _app = app;
        Folder = folder;
        Events = events;
    }

    public static async Task<TestApp> StartAsync(bool signedIn = true)
    {
        // Set before the application is created, so telemetry is already off when the host reads
        // its settings.
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        var folder = Directory.CreateTempSubdirectory("lowcode-test").FullName;
        var settings = new Dictionary<string, string>
        {
            ["ConnectionStrings:Default"] = $"Data Source={Path.Combine(folder, "test.db")};Pooling=false",
            ["Blob:Folder"] = Path.Combine(folder, "blobs")
        };
        // An empty user id is how StartTests runs without a signed-in user.
        if (!signedIn) settings["CurrentUser:Id"] = "";
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(settings).Build();
        var events = new List<object>();
        var app = await AbpApplicationFactory.CreateAsync<LowCodeHostModule>(o =>
        {
            o.Services.ReplaceConfiguration(configuration);
            // The same list instance is injected into every EventCollector, which is why tests can
            // read Events.
            o.Services.AddSingleton(events);
            // Registering the open generic handler means each distributed event type gets a
            // collector.
            o.Services.AddTransient(typeof(IDistributedEventHandler<>), typeof(EventCollector<>));
        });
        await app.InitializeAsync();
        return new TestApp(app, folder, events);
    }

    public T Get<T>() => _app.ServiceProvider.GetRequiredService<T>();

    /// <summary>A package with a published table of the given fields (code: type).</summary>
    public async Task<TableDto> PublishedTableAsync(string code, params (string Code, FieldType Type)[] fields)
    {
        var package = await Get<IPackageAppService>().CreateAsync(new CreatePackageDto { Name = code, NameSpace = "ns" + code });
        var table = await Get<ITableAppService>().CreateAsync(new CreateTableDto { PackageId = package.Id, Code = code, Name = code + " table", Flag = 1 });
        var index = 0;
        foreach (var (fieldCode, type) in fields)
            await Get<IFieldAppService>().CreateAsync(new CreateFieldDto { TableId = table.Id, Code = fieldCode, Name = fieldCode + " name", FieldType = type, Flag = 1, SortIndex = index++ });
        await Get<ITableAppService>().PublishAsync(table.Id);
        return await Get<ITableAppService>().GetAsync(table.Id);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.ShutdownAsync();
        _app.Dispose();
        // Removing the folder is best effort; an IOException from files still in use is ignored.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public class EventCollector<TEvent> : IDistributedEventHandler<TEvent>
{
    private readonly List<object> _events;

    public EventCollector(List<object> events) => _events = events;

    public Task HandleEventAsync(TEvent eventData)
    {
        // The lock guards the single shared list, because collectors for different event types all
        // add to it.
        lock (_events) _events.Add(eventData);
        return Task.CompletedTask;
    }
}
