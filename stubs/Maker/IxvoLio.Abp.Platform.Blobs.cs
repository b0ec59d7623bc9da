// Stand-in for the maker's IxvoLio.Abp.Platform blob service (not published): a file store in a folder ("Blob:Folder", default "blobs").
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace IxvoLio.Abp.Platform.Blobs;

public class BlobFileDto
{
    public Guid Id { get; set; }
    public string FileName { get; set; }
    public string FilePath { get; set; }
    public string ProviderName { get; set; }
    public string ProviderKey { get; set; }
    public Guid? UserId { get; set; }
}

public class RawFileDto
{
    public BlobFileDto Info { get; set; }
    public byte[] Bytes { get; set; }
    public bool IsFileEmpty => Bytes == null || Bytes.Length == 0;
}

public class UploadStreamInputDto
{
    public string FileName { get; set; }
    public string ProviderName { get; set; }
    public string ProviderKey { get; set; }
    public byte[] File { get; set; }
    public Guid? UserId { get; set; }
    public string FolderPath { get; set; }
}

public interface IBlobFileAppService
{
    Task<RawFileDto> GetFileAsync(Guid id);
    Task<BlobFileDto> UploadFileAsync(UploadStreamInputDto input);
}

/// <summary>Keeps each file as &lt;folder&gt;/&lt;id&gt;.bin with its BlobFileDto in &lt;folder&gt;/&lt;id&gt;.json.</summary>
public class BlobFileAppService : IBlobFileAppService, ITransientDependency
{
    private readonly string _folder;

    public BlobFileAppService(IConfiguration configuration)
    {
        var folder = configuration?["Blob:Folder"];
        _folder = Path.GetFullPath(string.IsNullOrWhiteSpace(folder) ? "blobs" : folder);
    }

    public async Task<BlobFileDto> UploadFileAsync(UploadStreamInputDto input)
    {
        var bytes = input.File ?? Array.Empty<byte>();
        var dto = new BlobFileDto
        {
            Id = Guid.NewGuid(), FileName = input.FileName, FilePath = (input.FolderPath ?? "") + input.FileName,
            ProviderName = input.ProviderName, ProviderKey = input.ProviderKey, UserId = input.UserId,
        };
        Directory.CreateDirectory(_folder);
        await File.WriteAllBytesAsync(FileOf(dto.Id, "bin"), bytes);
        await File.WriteAllTextAsync(FileOf(dto.Id, "json"), JsonSerializer.Serialize(dto));
        return dto;
    }

    public async Task<RawFileDto> GetFileAsync(Guid id)
    {
        string json = FileOf(id, "json"), bin = FileOf(id, "bin");
        if (!File.Exists(json)) return new RawFileDto();
        return new RawFileDto
        {
            Info = JsonSerializer.Deserialize<BlobFileDto>(await File.ReadAllTextAsync(json)),
            Bytes = File.Exists(bin) ? await File.ReadAllBytesAsync(bin) : null,
        };
    }

    private string FileOf(Guid id, string ext) => Path.Combine(_folder, id.ToString("N") + "." + ext);
}
