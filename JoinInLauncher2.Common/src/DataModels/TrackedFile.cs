/*
 * Plain record of one tracked download; Version starts at -1, Checksum null.
 */
namespace JoinInLauncher2.Common.DataModels;

public class TrackedFile
{
    public string Name { get; set; } = string.Empty;
    public int Version { get; set; } = -1;
    public string Location { get; set; } = string.Empty;
    public string? Checksum { get; set; }
}
