/*
 * Tracks versions, locations and checksums of the config file, supported files, extensions and
 * pagesets. The record is built from a JSON object and written back as JSON. The constructor reads
 * the flat config fields, then fills each list through private helpers; RecordSource picks whether
 * pagesets come from the server's nested application list or from the flat local list.
 * ConvertToLocalJson always emits the local shape, so its output is read back with
 * RecordSource.Local. The Get, Set and Delete methods edit the lists in place and match entries by
 * exact, case-sensitive name.
 */
using JoinInLauncher2.Common.DataModels;
using Newtonsoft.Json.Linq;

namespace JoinInLauncher2.Common.Services;

public interface IConfigRecord
{
    TrackedFile ConfigFile { get; }
    IEnumerable<TrackedFile> SupportedFiles { get; }
    IEnumerable<TrackedFile> Extensions { get; }
    IEnumerable<TrackedFile> Pagesets { get; }
    TrackedFile? GetExtensionByName(string name);
    void SetExtension(TrackedFile extension);
    void DeleteExtension(TrackedFile extension);
    TrackedFile? GetPagesetByName(string name);
    void SetPageset(TrackedFile pageset);
    TrackedFile? GetSupportedFileByName(string name);
    void SetSupportedFile(TrackedFile supportedFile);
    JObject ConvertToLocalJson();
}
/// <summary>
/// Picks the JSON shape of the pagesets. Server nests them under named applications; Local keeps
/// the flat list that ConvertToLocalJson writes.
/// </summary>
public enum RecordSource
{
    Local,
    Server,
}
public class ConfigRecord : IConfigRecord
{
    private readonly List<TrackedFile> supportedFiles = new();
    private readonly List<TrackedFile> extensions = new();
    private readonly List<TrackedFile> pagesets = new();

    /// <summary>
    /// Missing keys become empty strings, -1 versions or null checksums rather than errors. The
    /// source defaults to Server.
    /// </summary>
    public ConfigRecord(JObject configRecord, RecordSource source = RecordSource.Server)
    {
        ConfigFile = new TrackedFile
        {
            Name = configRecord["config_file_name"]?.ToString() ?? "",
            Version = configRecord["config_file_version"]?.ToObject<int>() ?? -1,
            Location = configRecord["config_file_path"]?.ToString() ?? "",
            Checksum = configRecord["config_file_checksum"]?.ToString(),
        };

        // A missing key, or a value that is not an array, leaves the list empty.
        if (configRecord["list_of_supported_files"] is JArray supportedFilesArray)
        {
            FillSupportedFiles(supportedFilesArray);
        }

        if (configRecord["list_of_extensions"] is JArray extensionsArray)
        {
            FillExtensions(extensionsArray);
        }

        switch (source)
        {
            case RecordSource.Server:
                if (configRecord["list_of_applications"] is JArray applicationsArray)
                {
                    FillPagesetsFromServer(applicationsArray);
                }
                break;
            case RecordSource.Local:
                if (configRecord["list_of_pagesets"] is JArray pagesetArray)
                {
                    FillPagesetsFromLocal(pagesetArray);
                }
                break;
        }
    }

    private void FillSupportedFiles(JArray filesArray)
    {
        // Array entries that are not JSON objects are skipped here and in the other fill helpers.
        foreach (var token in filesArray.Select(x => x as JObject))
        {
            if (token == null)
            {
                continue;
            }
            var supportedFile = new TrackedFile
            {
                Name = token["file_name"]?.ToString() ?? "",
                Version = token["version"]?.ToObject<int>() ?? -1,
                Location = token["extension_path"]?.ToString() ?? "",
                Checksum = token["checksum"]?.ToString()
            };
            // Added as read, so two entries with the same file name both stay in the list.
            supportedFiles.Add(supportedFile);
        }
    }
    private void FillExtensions(JArray extensionsArray)
    {
        foreach (var token in extensionsArray.Select(x => x as JObject))
        {
            if (token == null)
            {
                continue;
            }
            var extension = new TrackedFile
            {
                Name = token["supported_site_name"]?.ToString() ?? "",
                Version = token["version"]?.ToObject<int>() ?? -1,
                Location = token["extension_path"]?.ToString() ?? "",
                Checksum = token["checksum"]?.ToString()
            };
            // ToString turns a JSON null into an empty string. Resetting it to null keeps "no
            // checksum" apart from an empty one; FileDownloader, for one, validates only when the
            // checksum is not null.
            if(token["checksum"]?.Type == JTokenType.Null)
            {
                extension.Checksum = null;
            }
            // Goes through SetExtension, so a repeated supported_site_name updates the first entry
            // instead of adding a second.
            SetExtension(extension);
        }
    }
    private void FillPagesetsFromServer(JArray applicationsArray)
    {
        foreach (var applicationToken in applicationsArray.Select(x => x as JObject))
        {
            if (applicationToken == null)
            {
                continue;
            }
            // Applications without a name, or without a pagesets array, are skipped whole.
            string? name = applicationToken?["name"]?.ToString();
            if (name == null)
            {
                continue;
            }
            var pagesets = applicationToken?["pagesets"] as JArray;
            if (pagesets == null)
            {
                continue;
            }
            foreach (var pagesetToken in pagesets.Select(x => x as JObject))
            {
                if (pagesetToken == null)
                {
                    continue;
                }
                // The name joins the application name and the pageset type with a space. For
                // example, name "Mail" and type "desktop" give "Mail desktop". A missing type
                // leaves "Mail " with a trailing space. This joined name is what the local form
                // stores and what GetPagesetByName matches.
                var pageset = new TrackedFile
                {
                    Name = $"{name} {pagesetToken["type"]}",
                    Version = pagesetToken["version"]?.ToObject<int>() ?? -1,
                    Location = pagesetToken["pageset_path"]?.ToString() ?? ""
                };
                this.pagesets.Add(pageset);
            }
        }
    }
    private void FillPagesetsFromLocal(JArray pagesetArray)
    {
        foreach (var pagesetToken in pagesetArray.Select(x => x as JObject))
        {
            if (pagesetToken == null)
            {
                continue;
            }
            // Reads back the joined name written by ConvertToLocalJson. Pagesets carry no
            // checksum.
            var pageSet = new TrackedFile
            {
                Name = pagesetToken["name"]?.ToString() ?? "",
                Version = pagesetToken["version"]?.ToObject<int>() ?? -1,
                Location = pagesetToken["pageset_path"]?.ToString() ?? ""
            };
            this.pagesets.Add(pageSet);
        }
    }

    public TrackedFile ConfigFile { get; private set; }
    /// <summary>
    /// These expose the live lists, so later Set or Delete calls show through them. Changing a list
    /// while it is being enumerated throws.
    /// </summary>
    public IEnumerable<TrackedFile> SupportedFiles => supportedFiles;
    public IEnumerable<TrackedFile> Extensions => extensions;
    public IEnumerable<TrackedFile> Pagesets => pagesets;

    /// <summary>
    /// Updates the first entry with the same Name in place instead of replacing it, so callers
    /// already holding that object see the new values. For example, a list holding {Name "a",
    /// Version 1} given {Name "a", Version 2} changes that object to version 2, and the count stays
    /// 1.
    /// </summary>
    private static void SetTrackedFileInList(TrackedFile file, List<TrackedFile> fileList)
    {
        var foundFile = fileList.FirstOrDefault(x => x.Name == file.Name);
        if (foundFile == null)
        {
            fileList.Add(file);
        }
        else
        {
            foundFile.Checksum = file.Checksum;
            foundFile.Version = file.Version;
            foundFile.Location = file.Location;
        }
    }
    public TrackedFile? GetExtensionByName(string name)
    {
        return Extensions.FirstOrDefault(x => x.Name == name);
    }
    public void SetExtension(TrackedFile extension)
    {
        SetTrackedFileInList(extension, extensions);
    }
    /// <summary>
    /// Removes by reference, because TrackedFile does not override equality. Pass the object
    /// obtained from GetExtensionByName or Extensions; a new object with the same name removes
    /// nothing.
    /// </summary>
    public void DeleteExtension(TrackedFile extension)
    {
        _ = extensions.Remove(extension);
    }
    public TrackedFile? GetPagesetByName(string name)
    {
        return Pagesets.FirstOrDefault(x => x.Name == name);
    }
    public void SetPageset(TrackedFile pageset)
    {
        SetTrackedFileInList(pageset, pagesets);
    }
    public TrackedFile? GetSupportedFileByName(string name)
    {
        return SupportedFiles.FirstOrDefault(x => x.Name == name);
    }
    public void SetSupportedFile(TrackedFile supportedFile)
    {
        SetTrackedFileInList(supportedFile, supportedFiles);
    }
    /// <summary>
    /// Writes the local shape. Pagesets go under list_of_pagesets with their joined names and no
    /// checksum.
    /// </summary>
    public JObject ConvertToLocalJson()
    {
        var extensionsArray = new JArray();
        var pagesetArray = new JArray();
        var supportedFilesArray = new JArray();

        // The arrays have no parent yet when placed in the object, so the object keeps these same
        // instances and the Add calls below appear in the result.
        var jsonObject = new JObject
        {
            ["config_file_name"] = ConfigFile.Name,
            ["config_file_version"] = ConfigFile.Version,
            ["config_file_path"] = ConfigFile.Location,
            ["config_file_checksum"] = ConfigFile.Checksum,
            ["list_of_extensions"] = extensionsArray,
            ["list_of_pagesets"] = pagesetArray,
            ["list_of_supported_files"] = supportedFilesArray
        };
        foreach (var extension in Extensions)
        {
            var extensionToken = new JObject
            {
                ["supported_site_name"] = extension.Name,
                ["version"] = extension.Version,
                ["extension_path"] = extension.Location,
                ["checksum"] = extension.Checksum
            };
            extensionsArray.Add(extensionToken);
        }
        foreach (var pageset in Pagesets)
        {
            var pagesetToken = new JObject
            {
                ["name"] = pageset.Name,
                ["version"] = pageset.Version,
                ["pageset_path"] = pageset.Location
            };
            pagesetArray.Add(pagesetToken);
        }
        foreach (var supportedFile in SupportedFiles)
        {
            var supportedFileToken = new JObject
            {
                ["file_name"] = supportedFile.Name,
                ["version"] = supportedFile.Version,
                ["extension_path"] = supportedFile.Location,
                ["checksum"] = supportedFile.Checksum
            };
            supportedFilesArray.Add(supportedFileToken);
        }
        return jsonObject;
    }
}
