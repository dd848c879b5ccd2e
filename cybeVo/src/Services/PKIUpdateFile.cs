/*
 * Immutable carriers for the updater. One describes a file to fetch: its name, its path relative
 * to the application folder, its download address, expected hash and cpu tag. The other is a
 * progress report naming the stage, the file, its number among the total and a message.
 */
namespace cybeVo.Services;

/// <summary>
/// One file of the update feed that is missing or differs from the installed one.
/// </summary>
public sealed class PKIUpdateFile
{
    public PKIUpdateFile(string fileName, string relativePath, Uri downloadUrl, string hash, string cpu)
    {
        FileName = fileName;
        RelativePath = relativePath;
        DownloadUrl = downloadUrl;
        Hash = hash;
        Cpu = cpu;
    }

    public string FileName { get; }
    public string RelativePath { get; }
    public Uri DownloadUrl { get; }
    public string Hash { get; }
    public string Cpu { get; }
}

public sealed class PKIUpdateProgress
{
    public PKIUpdateProgress(PKIUpdateStage stage, string relativePath, int fileNumber, int totalFiles, string message)
    {
        Stage = stage;
        RelativePath = relativePath;
        FileNumber = fileNumber;
        TotalFiles = totalFiles;
        Message = message;
    }

    public PKIUpdateStage Stage { get; }
    public string RelativePath { get; }
    public int FileNumber { get; }
    public int TotalFiles { get; }
    public string Message { get; }
}
