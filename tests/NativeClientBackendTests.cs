using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace JoinIn.Tests;

/// <summary>
/// The native-messaging host (NativeClientBackend), built, run under Mono and spoken to as the browser does: a 4-byte
/// little-endian length, then UTF-8 JSON. HOME is a temp folder holding Desktop (the start folder)
/// and the credential file; thumbnails go to CommonApplicationData, /usr/share under Mono.
/// </summary>
public sealed class NativeClientBackendTests : IDisposable
{
    static readonly string ThumbnailDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renrenia/toolbar/Apps/fileExploreFiles/resources/thumbnails");

    readonly string temp = Directory.CreateTempSubdirectory("ncb").FullName;
    readonly string desktop;
    readonly string pics;
    readonly Process host;
    readonly BlockingCollection<JsonNode> replies = new();

    public NativeClientBackendTests()
    {
        desktop = Directory.CreateDirectory(Path.Combine(temp, "home", "Desktop")).FullName;
        pics = Directory.CreateDirectory(Path.Combine(temp, "pics")).FullName;
        Directory.CreateDirectory(Path.Combine(pics, "sub"));
        WriteBmp(Path.Combine(pics, "wide.bmp"), 512, 256);
        File.WriteAllText(Path.Combine(pics, "note.txt"), "hello");

        var info = new ProcessStartInfo("mono") { WorkingDirectory = Support.Output("NativeClientBackend", "net48"), RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add("NativeClientBackend.exe");
        info.Environment["HOME"] = Path.Combine(temp, "home");
        info.Environment.Remove("XDG_CONFIG_HOME");
        host = Process.Start(info)!;
        var output = host.StandardOutput.BaseStream;
        Task.Run(() =>
        {
            var head = new byte[4];
            try
            {
                while (true)
                {
                    output.ReadExactly(head);
                    var bytes = new byte[BitConverter.ToInt32(head)];
                    output.ReadExactly(bytes);
                    replies.Add(JsonNode.Parse(bytes)!);
                }
            }
            catch (EndOfStreamException)
            {
            }
            finally
            {
                replies.CompleteAdding();
            }
        });
    }

    public void Dispose()
    {
        host.StandardInput.Close();
        if (!host.WaitForExit(10000))
        {
            host.Kill();
        }
        Directory.Delete(temp, true);
    }

    [Fact]
    public void HostAnswersASessionOutsideADialog()
    {
        File.WriteAllText(Path.Combine(desktop, "a.txt"), "x");
        var init = Ask("Initialize");
        Assert.Equal("InitializeResponse", (string?)init["Header"]);
        Assert.True(Result(init));
        Assert.False((bool)init["Body"]!["IsDialog"]!);

        var dir = Ask("GetDirContents", new { SpecialDir = true, Directory = "Desktop" });
        Assert.Equal(desktop, (string?)dir["Body"]!["Path"]);
        Assert.Equal(["a.txt"], Strings(dir["Body"]!["Files"]));
        Assert.False(Result(Ask("GetIsDialog")));

        File.WriteAllText(Path.Combine(desktop, "b.txt"), "y");
        Assert.True(Result(Ask("ChangeFilter", new { FileTypeIndex = 0 })));
        Assert.Equal(["a.txt", "b.txt"], Strings(Ask("ReloadFiles")["Body"]!["Files"]).Order());

        var contents = Ask("GetFolderContents", new { Path = pics })["Body"]!;
        Assert.Equal([Path.Combine(pics, "note.txt"), Path.Combine(pics, "wide.bmp")], Strings(contents["Files"]).Order());
        Assert.Equal([Path.Combine(pics, "sub")], Strings(contents["Folders"]));
    }

    [Fact]
    public void MissingFolderOutsideADialogAndUnknownHeaderAreRefused()
    {
        var missing = Ask("GetDirContents", new { SpecialDir = false, Directory = Path.Combine(temp, "missing") });
        Assert.False(Result(missing));
        Assert.Equal("Folder not found", (string?)missing["Body"]!["Description"]);
        var empty = Ask("GetDirContents", new { SpecialDir = false, Directory = "" });
        Assert.False(Result(empty));
        Assert.Equal("Invalid path", (string?)empty["Body"]!["Description"]);

        var select = Ask("SelectFiles", new { Files = new[] { "note.txt" } });
        Assert.Equal("SelectFilesResponse", (string?)select["Header"]);
        Assert.False(Result(select));
        Assert.Equal("Can select files only in dialogs", (string?)select["Body"]!["Description"]);

        var unknown = Ask("Explode");
        Assert.Equal("InvalidCommand", (string?)unknown["Header"]);
        Assert.Equal("Invalid command: Explode", (string?)unknown["Body"]!["Description"]);
    }

    [Fact]
    public void HistoryGoesBackAndForwardUntilNoneIsLeft()
    {
        Ask("GetDirContents", new { SpecialDir = false, Directory = pics });
        Assert.Equal(desktop, Folder(Ask("GoBackDir")));
        var noMore = Ask("GoBackDir");
        Assert.False(Result(noMore));
        Assert.Equal("No previous directory", (string?)noMore["Body"]!["Description"]);
        Assert.Equal(pics, Folder(Ask("GoForwardDir")));
        Assert.False(Result(Ask("GoForwardDir")));
    }

    [Fact]
    public void GoingUpFromTheTopReachesTheDriveList()
    {
        Ask("GetDirContents", new { SpecialDir = false, Directory = "/" });
        var drives = Ask("GoToParentDir");
        Assert.Equal("ROOT", Folder(drives));
        Assert.Empty(Strings(drives["Body"]!["Files"]));
        Assert.Contains("/", Strings(drives["Body"]!["Folders"]));
    }

    [Fact]
    public void ThumbnailsAreAnsweredAtOnceThenLoadedAsPngs()
    {
        WriteBmp(Path.Combine(pics, "ä.bmp"), 4, 4);
        WriteBmp(Path.Combine(pics, "ö.bmp"), 4, 4);
        Ask("GetDirContents", new { SpecialDir = false, Directory = pics });
        var answer = Ask("GetThumbnails", new { Files = new[] { "wide.bmp", "note.txt", "ä.bmp", "ö.bmp" } });
        Assert.Equal("GetThumbnailsResponse", (string?)answer["Header"]);
        Assert.Equal("4 thumbnails requested", (string?)answer["Body"]!["Description"]);

        var loaded = Next();
        Assert.Equal("LoadedThumbnails", (string?)loaded["Header"]);
        var names = loaded["Body"]!["Thumbnails"]!;
        var (width, height, pixel) = ReadPng(Path.Combine(ThumbnailDir, (string)names["wide.bmp"]!));
        Assert.Equal((256, 128), (width, height));
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, pixel);
        Assert.Equal("Icon_.txt.png", (string?)names["note.txt"]);
        Assert.True(File.Exists(Path.Combine(ThumbnailDir, "Icon_.txt.png")));
        // Paths that differ only in non-ASCII characters get previews of their own.
        Assert.NotEqual((string?)names["ä.bmp"], (string?)names["ö.bmp"]);
    }

    [Fact]
    public void FilesAreSizedCopiedIntoNewFoldersAndRemovedOnce()
    {
        Ask("GetDirContents", new { SpecialDir = false, Directory = pics });
        var size = Ask("GetFilesSize", new { Files = new[] { "wide.bmp", "note.txt", "sub", "gone.txt" } });
        Assert.Equal(54 + 512 * 256 * 3 + 5, (long)size["Body"]!["Size"]!);

        string copy = Path.Combine(temp, "new", "deeper", "copy.txt");
        Assert.True(Result(Ask("CopyFile", new { Source = Path.Combine(pics, "note.txt"), Target = copy })));
        Assert.Equal("hello", File.ReadAllText(copy));

        Assert.True(Result(Ask("RemoveFile", new { Path = copy })));
        Assert.False(File.Exists(copy));
        var again = Ask("RemoveFile", new { Path = copy });
        Assert.False(Result(again));
        Assert.Equal("File does not exist.", (string?)again["Body"]!["Error"]);
    }

    [Fact]
    public void CredentialsAreSavedLoadedAndDeleted()
    {
        Assert.True(Result(Ask("CredentialSave", new { Key = "site", Value = "s3cret" })));
        var load = Ask("CredentialLoad", new { Key = "site" });
        Assert.True(Result(load));
        Assert.Equal("s3cret", (string?)load["Body"]!["Value"]);
        Assert.True(Result(Ask("CredentialDelete", new { Key = "site" })));
        Assert.False(Result(Ask("CredentialLoad", new { Key = "site" })));
        Assert.False(Result(Ask("CredentialDelete", new { Key = "site" })));
    }

    JsonNode Ask(string header, object? body = null)
    {
        var message = new JsonObject { ["Header"] = header, ["Body"] = JsonSerializer.SerializeToNode(body ?? new { }) };
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        var input = host.StandardInput.BaseStream;
        input.Write(BitConverter.GetBytes(bytes.Length));
        input.Write(bytes);
        input.Flush();
        return Next();
    }

    JsonNode Next() => replies.TryTake(out var reply, 30000) ? reply : throw new TimeoutException("the host sent nothing");

    static bool Result(JsonNode reply) => (bool)reply["Body"]!["Result"]!;

    static string? Folder(JsonNode reply) => (string?)reply["Body"]!["Path"];

    static IEnumerable<string> Strings(JsonNode? array) => array!.AsArray().Select(n => (string)n!);

    /// <summary>A red 24-bit bottom-up BMP.</summary>
    static void WriteBmp(string path, int width, int height)
    {
        var pixels = Enumerable.Repeat(new byte[] { 0, 0, 255 }, width * height).SelectMany(p => p).ToArray();
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("BM"u8);
        writer.Write(54 + pixels.Length);
        writer.Write(0);
        writer.Write(54);
        writer.Write(40);
        writer.Write(width);
        writer.Write(height);
        writer.Write((short)1);
        writer.Write((short)24);
        writer.Write(new byte[24]);
        writer.Write(pixels);
    }

    /// <summary>Size and top-left RGBA pixel of an 8-bit RGBA PNG.</summary>
    static (int Width, int Height, byte[] Pixel) ReadPng(string path)
    {
        var png = File.ReadAllBytes(path);
        Assert.Equal(6, png[25]);
        var data = new MemoryStream();
        for (int at = 8; at < png.Length; at += 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at)))
        {
            if (Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT")
            {
                data.Write(png, at + 8, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at)));
            }
        }
        data.Position = 0;
        using var inflated = new ZLibStream(data, CompressionMode.Decompress);
        // The first row's filter byte: no filter changes the top-left pixel, having no neighbours.
        inflated.ReadByte();
        var pixel = new byte[4];
        inflated.ReadExactly(pixel);
        var (width, height) = Support.PngSize(path);
        return (width, height, pixel);
    }
}
