/*
 * Loads base URL, build id and token once, at construction, from the app config file in the
 * program data folder, and serves them read-only. Missing keys give "", -1 and null.
 */
using JoinInLauncher2.Common.ExtensionClasses;
using JoinInLauncher2.Common.Resources;
using JoinInLauncher2.Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JoinInLauncher2.Common.Services;

public interface IAppConfig
{
    string BaseUrl { get; }
    int BuildId { get; }
    string? Token { get; }
}

public class AppConfig : IAppConfig
{
    private readonly string? token;
    private readonly string baseUrl = "";
    private readonly int buildId = -1;
    public AppConfig(IFileIO fileIO, IFileEnvironment fileEnvironment)
    {
        string filePath = Path.Combine(fileEnvironment.ProgramDataFolder, Constants.RenreniaFiles.AppConfig);
        using Stream fileContents = fileIO.Read(filePath);
        string fileContentsString = fileContents.GetString();
        // A parse error of these two kinds keeps values already read and defaults for the rest.
        // For example, an empty file gives "", -1 and null. Errors from reading the file itself
        // are not caught here.
        try
        {
            JObject? fileJson = JObject.Parse(fileContentsString);
            baseUrl = fileJson?["base_url"]?.ToString() ?? "";
            buildId = fileJson?["build_id"]?.ToObject<int>() ?? -1;
            token = fileJson?["token"]?.Value<string>();
            // A literal "null" string is treated like a missing token.
            if (token == "null")
            {
                token = null;
            }
        }
        catch (FormatException)
        { }
        catch (JsonReaderException)
        { }
    }
    public string BaseUrl => baseUrl;
    public int BuildId => buildId;
    public string? Token => token;
}
