/*
 * Finds the files listed in an XML update manifest that are missing locally or whose SHA-1
 * differs, then downloads them and installs them under the application folder. Load reads the
 * manifest and selects one node. The getters and GetPendingFiles read that node and return empty
 * results until a Load call succeeds, so Load must run first. UpdateFiles downloads and
 * hash-checks every file in a fresh temporary folder before it changes anything in the application
 * folder. It then swaps each file in, keeping a ".old" backup, and restores those backups if any
 * later step fails.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

namespace cybeVo.Services;

public sealed class PKIUpdater
{
    private const string UpdateInfoUrl = "https://update.example/appinfo.xml";

    private bool isReady;
    /// <summary>
    /// Default root for installed files; the constructor replaces it only when given a non-blank
    /// path.
    /// </summary>
    private readonly string applicationPath = AppContext.BaseDirectory;
    /// <summary>
    /// Whole manifest, kept so AddOptionalFolderFiles can run absolute XPath queries outside the
    /// selected node.
    /// </summary>
    private XmlDocument? xmlDocument;
    /// <summary>
    /// Node chosen by the last Load; every getter and GetPendingFiles queries relative to it.
    /// </summary>
    private XmlNode? xmlNode;

    public PKIUpdater(string applicationPath)
    {
        if (!string.IsNullOrWhiteSpace(applicationPath))
        {
            this.applicationPath = applicationPath;
        }
    }

    public Exception? LastError { get; private set; }

    public bool Load(string node, string updateInfoPath)
    {
        // Reset before trying, so a failed load returns false and no earlier error is left in
        // LastError.
        isReady = false;
        LastError = null;

        try
        {
            // Cleared first so that after a failing load the getters return empty values rather
            // than data from an earlier manifest.
            xmlNode = null;
            // A null resolver stops the loader from fetching external DTDs or entities that the
            // manifest refers to.
            xmlDocument = new XmlDocument { XmlResolver = null };
            xmlDocument.Load(updateInfoPath);
            // The node argument is an XPath expression; if nothing matches, Load returns false
            // with LastError still null.
            xmlNode = xmlDocument.SelectSingleNode(node);
            isReady = xmlNode is not null;
        }
        catch (Exception ex)
        {
            LastError = ex;
        }

        return isReady;
    }

    public bool Load(string node)
    {
        return Load(node, UpdateInfoUrl);
    }

    /// <summary>
    /// Throws on strings such as "1" or "abc", so callers catch. Components compare numerically:
    /// "1.10" vs "1.9" is positive. "1.2" ranks below "1.2.0" because the missing build number
    /// counts as lower.
    /// </summary>
    private static int CompareVersion(string v1, string v2)
    {
        Version version1 = new Version(v1);
        Version version2 = new Version(v2);
        return version1.CompareTo(version2);
    }

    public string GetVersion()
    {
        if (xmlNode is null)
        {
            return string.Empty;
        }

        try
        {
            // A missing version child gives an empty string, not an exception.
            return xmlNode.SelectSingleNode("version")?.InnerText.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public string GetDescription(string currentVersion = "")
    {
        try
        {
            if (xmlNode is null)
            {
                return string.Empty;
            }

            // With no version given, the manifest's own version is the threshold. Usually only
            // unversioned entries then qualify.
            if (currentVersion == "")
            {
                currentVersion = GetVersion();
            }

            XmlNodeList? nodeList = xmlNode.SelectNodes("description");
            string description = string.Empty;

            if (nodeList is not null)
            {
                foreach (XmlNode node in nodeList)
                {
                    string? nodeVersion = node.Attributes?["v"]?.Value;
                    // Example: with currentVersion "2.0", entries v="1.5", v="2.1" and one without
                    // v yield the 2.1 text and the unversioned text, one per line. One unparsable
                    // version, or an empty currentVersion, throws, and the whole call returns
                    // empty.
                    if (string.IsNullOrWhiteSpace(nodeVersion) || CompareVersion(nodeVersion, currentVersion) > 0)
                    {
                        description += node.InnerText.Trim() + Environment.NewLine;
                    }
                }
            }

            // Drops the trailing newline left by the last appended entry.
            return description.TrimEnd();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// InvalidDataException from a bad URL or path escapes to the caller; it is not stored in
    /// LastError.
    /// </summary>
    public IReadOnlyList<PKIUpdateFile> GetPendingFiles()
    {
        if (xmlNode is null)
        {
            return Array.Empty<PKIUpdateFile>();
        }

        List<PKIUpdateFile> pendingFiles = new();
        AddPendingFiles(xmlNode, string.Empty, useSubFolders: false, pendingFiles);
        // Optional sections are scanned only when the matching local folder already exists.
        AddOptionalFolderFiles("NId", "/dalnobex/calrorianid", pendingFiles);
        AddOptionalFolderFiles("FingerPrint", "/dalnobex/calroriafinger", pendingFiles);
        return pendingFiles;
    }

    private void AddOptionalFolderFiles(string folderName, string nodePath, List<PKIUpdateFile> pendingFiles)
    {
        string folderPath = Path.Combine(applicationPath, folderName);
        if (!Directory.Exists(folderPath) || xmlDocument is null)
        {
            return;
        }

        XmlNode? sourceNode = xmlDocument.SelectSingleNode(nodePath);
        if (sourceNode is null)
        {
            return;
        }

        AddPendingFiles(sourceNode, folderName, useSubFolders: true, pendingFiles);
    }

    private void AddPendingFiles(XmlNode sourceNode, string rootFolder, bool useSubFolders, List<PKIUpdateFile> pendingFiles)
    {
        // Only direct "path" children count; deeper ones are ignored.
        XmlNodeList? pathNodes = sourceNode.SelectNodes("path");
        if (pathNodes is null)
        {
            return;
        }

        string operatingSystemCpu = GetOperatingSystemCpu();
        foreach (XmlNode pathNode in pathNodes)
        {
            string url = pathNode.InnerText.Trim();
            string hash = pathNode.Attributes?["hash"]?.Value.Trim() ?? string.Empty;
            // A missing cpu attribute means the entry applies on every architecture.
            string cpu = pathNode.Attributes?["cpu"]?.Value.Trim() ?? "any";

            if (!IsApplicableCpu(cpu, operatingSystemCpu))
            {
                continue;
            }

            // One non-absolute URL aborts the whole scan rather than skipping the entry.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? downloadUri))
            {
                throw new InvalidDataException("Invalid update URL: " + url);
            }

            // LocalPath excludes the query string, so a URL path ending in /dl/lib.dll?x=1 gives
            // "lib.dll".
            string fileName = Path.GetFileName(downloadUri.LocalPath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new InvalidDataException("Update URL has no file name: " + url);
            }

            // The "sub" attribute is honoured only in the optional folder sections.
            string subFolder = useSubFolders ? NormalizeSubFolder(pathNode.Attributes?["sub"]?.Value) : string.Empty;
            // Example: root "NId", sub "x86" and file "lib.dll" give "NId\x86\lib.dll" on Windows.
            string relativePath = Path.Combine(rootFolder, subFolder, fileName);
            string localFilePath = GetApplicationFilePath(relativePath);

            // With a blank hash, an existing file always counts as current and is never queued.
            if (!File.Exists(localFilePath) || !CheckFileHash(localFilePath, hash))
            {
                pendingFiles.Add(new PKIUpdateFile(fileName, relativePath, downloadUri, hash, cpu));
            }
        }
    }

    public bool UpdateFiles(IReadOnlyList<PKIUpdateFile> files, IProgress<PKIUpdateProgress>? progress = null)
    {
        LastError = null;
        // A new GUID folder per run keeps concurrent or earlier runs from sharing downloads.
        string tempFolder = Path.Combine(Path.GetTempPath(), "CybeVoUpdate", Guid.NewGuid().ToString("N"));
        List<string> installedPaths = new();

        try
        {
            Directory.CreateDirectory(tempFolder);

            using WebClient webClient = new WebClient();
            // First pass only downloads and verifies. If any file fails here, nothing in the
            // application folder has changed and installedPaths is still empty.
            for (int index = 0; index < files.Count; index++)
            {
                PKIUpdateFile file = files[index];
                // The temporary layout mirrors RelativePath, with ".tmp" appended to each file
                // name.
                string destinationPath = Path.Combine(tempFolder, file.RelativePath + ".tmp");
                string? parentFolder = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrWhiteSpace(parentFolder))
                {
                    Directory.CreateDirectory(parentFolder);
                }

                progress?.Report(new PKIUpdateProgress(PKIUpdateStage.Downloading, file.RelativePath, index + 1, files.Count, "Downloading " + file.RelativePath));
                try
                {
                    webClient.DownloadFile(file.DownloadUrl, destinationPath);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"Could not download {file.RelativePath}.{Environment.NewLine}URL: {file.DownloadUrl}{Environment.NewLine}Server error: {ex.Message}",
                        ex);
                }

                progress?.Report(new PKIUpdateProgress(PKIUpdateStage.Validating, file.RelativePath, index + 1, files.Count, "Checking SHA-1: " + file.RelativePath));
                // A blank expected hash lets any download pass.
                if (!CheckFileHash(destinationPath, file.Hash))
                {
                    throw new InvalidDataException(
                        $"Downloaded file hash is invalid.{Environment.NewLine}File: {file.RelativePath}{Environment.NewLine}URL: {file.DownloadUrl}");
                }
            }

            for (int index = 0; index < files.Count; index++)
            {
                PKIUpdateFile file = files[index];
                // Throws if the path resolves outside the application folder; the catch then rolls
                // back whatever is already installed.
                string destinationPath = GetApplicationFilePath(file.RelativePath);
                string sourcePath = Path.Combine(tempFolder, file.RelativePath + ".tmp");
                string backupPath = destinationPath + ".old";
                string? destinationFolder = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrWhiteSpace(destinationFolder))
                {
                    Directory.CreateDirectory(destinationFolder);
                }

                progress?.Report(new PKIUpdateProgress(PKIUpdateStage.Installing, file.RelativePath, index + 1, files.Count, "Installing " + file.RelativePath));
                // File.Move fails if its target exists, so a stale backup from an earlier run is
                // removed first.
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }

                if (File.Exists(destinationPath))
                {
                    File.Move(destinationPath, backupPath);
                }

                // Recorded before the copy, so a copy that fails midway is still deleted and its
                // backup restored.
                installedPaths.Add(destinationPath);
                // overwrite is false because the old file has just been moved aside; a file
                // appearing in between makes the copy throw.
                File.Copy(sourcePath, destinationPath, overwrite: false);
            }

            progress?.Report(new PKIUpdateProgress(PKIUpdateStage.Completed, string.Empty, files.Count, files.Count, "All update files were installed successfully."));
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex;

            // Files installed so far are put back to their old versions, so a failed update
            // leaves no mix of versions.
            foreach (string installedPath in installedPaths)
            {
                try
                {
                    // Files that had no earlier version are just deleted, since no ".old" exists
                    // for them.
                    File.Delete(installedPath);
                    if (File.Exists(installedPath + ".old"))
                    {
                        File.Move(installedPath + ".old", installedPath);
                    }
                }
                catch
                {
                    // A file that cannot be put back must not hide the original update error.
                }
            }

            try
            {
                // EventLog is Windows-only and can also fail when the source is not registered, so
                // the call is guarded.
                EventLog.WriteEntry("PKI Application", "Calroria update failed" + Environment.NewLine + ex.Message, EventLogEntryType.Error);
            }
            catch
            {
                // Logging must never hide the original update error.
            }

            return false;
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempFolder))
                {
                    // Recursive delete removes all downloads after success and after failure
                    // alike.
                    Directory.Delete(tempFolder, true);
                }
            }
            catch
            {
                // Temporary-folder cleanup is best effort.
            }
        }
    }

    /// <summary>
    /// Errors from GetPendingFiles happen before UpdateFiles' try block, so they propagate instead
    /// of setting LastError.
    /// </summary>
    public bool UpdateFiles()
    {
        return UpdateFiles(GetPendingFiles());
    }

    public string GetTag(string tag)
    {
        try
        {
            if (xmlNode is null)
            {
                return string.Empty;
            }

            // Unlike GetVersion, the text is returned untrimmed.
            return xmlNode.SelectSingleNode(tag)?.InnerText ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public string GetAttribute(string tag, string attribute)
    {
        try
        {
            if (xmlNode is null)
            {
                return string.Empty;
            }

            // Empty is returned when the tag or the attribute is absent.
            return xmlNode.SelectSingleNode(tag)?.Attributes?[attribute]?.InnerText ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool CheckFileHash(string filePath, string expectedHash)
    {
        // A blank expected hash accepts any file.
        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            return true;
        }

        using SHA1 sha1 = SHA1.Create();
        using FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        byte[] hashBytes = sha1.ComputeHash(stream);
        // BitConverter gives upper-case pairs joined by dashes; removing them leaves 40 hex
        // characters, compared ignoring case.
        string fileHash = BitConverter.ToString(hashBytes).Replace("-", string.Empty);
        return fileHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    private string GetApplicationFilePath(string relativePath)
    {
        // The base path ends with exactly one separator, so a base "C:\app\" does not prefix-match
        // a sibling such as "C:\app2\x.dll".
        string basePath = Path.GetFullPath(applicationPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                          + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments, and Path.Combine returns a rooted relativePath
        // unchanged. Either way a target outside the base fails the check below.
        string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
        if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Invalid update destination path: " + relativePath);
        }

        return fullPath;
    }

    private static string NormalizeSubFolder(string? subFolder)
    {
        if (string.IsNullOrWhiteSpace(subFolder))
        {
            return string.Empty;
        }

        // Both separator styles are unified so the ".." check below sees every segment.
        string normalized = subFolder.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(normalized) ||
            normalized.Split(Path.DirectorySeparatorChar).Any(part => part == ".."))
        {
            throw new InvalidDataException("Invalid update subfolder: " + subFolder);
        }

        return normalized;
    }

    private static string GetOperatingSystemCpu()
    {
        // Gives lower-case names matching the manifest's cpu attribute; other architectures fall
        // back to their lower-cased enum name.
        return System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            System.Runtime.InteropServices.Architecture.X86 => "x86",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.Arm => "arm",
            _ => System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
        };
    }

    private static bool IsApplicableCpu(string fileCpu, string operatingSystemCpu)
    {
        // "any" and the architecture name both match regardless of letter case.
        return fileCpu.Equals("any", StringComparison.OrdinalIgnoreCase) ||
               fileCpu.Equals(operatingSystemCpu, StringComparison.OrdinalIgnoreCase);
    }
}
