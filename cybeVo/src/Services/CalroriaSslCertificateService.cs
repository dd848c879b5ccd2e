/*
 * Finds or fetches a password-protected PFX certificate for SSL use. It tries a copy beside the
 * application, then a copy in the temp directory, then downloads one from a URL read out of a
 * remote XML manifest. A candidate is accepted only if it opens with the password, holds a private
 * key and is inside its validity window. TryEnsureValidPfxCertificateAsync returns null when
 * nothing qualifies, and EnsureValidPfxCertificateAsync wraps it and throws instead; cancellation
 * propagates from both. All network calls share one HttpClient owned by the instance.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace cybeVo.Services
{
    public sealed class CalroriaSslCertificateService
    {
        private readonly ILogger<CalroriaSslCertificateService> _logger;
        /// <summary>
        /// Built once in the constructor and used both to fetch the manifest and to download the
        /// PFX.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// The same file name serves as the local file name in both directories and as the suffix
        /// used to pick the matching path from the manifest.
        /// </summary>
        public const string PfxFileName = "calroriapfx.pfx";
        /// <summary>
        /// Password passed to every PFX load in IsValidPfx.
        /// </summary>
        public const string PfxPassword = "<PFX_PASSWORD>";

        /// <summary>
        /// The manifest address that GetCalroria6PfxUrlFromDalnobexXmlAsync fetches.
        /// </summary>
        private const string DalnobexXmlHttpsUrl = "https://update.vendor.example/appinfo.xml";
        private const string DalnobexXmlHttpUrl = "http://update.vendor.example/appinfo.xml";

        public CalroriaSslCertificateService(
            ILogger<CalroriaSslCertificateService> logger)
        {
            _logger = logger;

            // DecompressionMethods.All lets compressed responses be decoded transparently before
            // the XML is parsed or the file is saved.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.All
            };

            // The 60-second limit applies to each request. When it expires, the helpers catch the
            // resulting cancellation exception and treat it as a failed download, because the
            // caller's token was not cancelled.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        /// <summary>
        /// Runs the same search as the Try variant but turns a null or blank result into
        /// InvalidOperationException.
        /// </summary>
        public async Task<string> EnsureValidPfxCertificateAsync(
            CancellationToken cancellationToken = default)
        {
            var result =
                await TryEnsureValidPfxCertificateAsync(
                    cancellationToken);

            if (!string.IsNullOrWhiteSpace(result))
                return result;

            throw new InvalidOperationException(
                "Could not prepare a valid Calroria SSL PFX certificate.");
        }

        /// <summary>
        /// Returns a local valid PFX path if found or downloaded.
        /// Returns null if no valid PFX can be prepared.
        ///
        /// It does NOT throw for invalid Calroria 6 PFX, so caller
        /// can safely fall back to self-signed certificate.
        /// </summary>
        public async Task<string?> TryEnsureValidPfxCertificateAsync(
            CancellationToken cancellationToken = default)
        {
            // The first valid candidate wins, in this order: the app directory, the temp
            // directory, a download into the app directory, then a download into the temp
            // directory.
            try
            {
                string appPfxPath =
                    Path.Combine(
                        AppContext.BaseDirectory,
                        PfxFileName);

                if (IsValidPfx(appPfxPath))
                {
                    _logger.LogInformation(
                        "Using valid SSL PFX from application directory: {Path}",
                        appPfxPath);

                    return appPfxPath;
                }

                string tempPfxPath =
                    Path.Combine(
                        Path.GetTempPath(),
                        PfxFileName);

                if (IsValidPfx(tempPfxPath))
                {
                    _logger.LogInformation(
                        "Using valid SSL PFX from temp directory: {Path}",
                        tempPfxPath);

                    // A valid temp copy is copied into the app directory so the next call stops at
                    // the first check; a failed copy is only logged.
                    TryCopyToAppDirectory(
                        tempPfxPath,
                        appPfxPath);

                    // The app copy is checked again because the copy may have failed or left an
                    // unreadable file. The temp path stays usable in either case.
                    return IsValidPfx(appPfxPath)
                        ? appPfxPath
                        : tempPfxPath;
                }

                // The manifest is only fetched when neither local file is valid.
                string? pfxUrl =
                    await GetCalroria6PfxUrlFromDalnobexXmlAsync(
                        cancellationToken);

                if (string.IsNullOrWhiteSpace(pfxUrl))
                {
                    _logger.LogWarning(
                        "Could not find Calroria 6 SSL PFX URL from DALNOBEX XML.");

                    return null;
                }

                // This download overwrites the app-directory file. If it fails or the result is
                // not valid, for example because the directory is not writable, the same URL is
                // tried again into the temp directory.
                bool downloadedBeside =
                    await TryDownloadFileAsync(
                        pfxUrl,
                        appPfxPath,
                        cancellationToken);

                if (downloadedBeside &&
                    IsValidPfx(appPfxPath))
                {
                    _logger.LogInformation(
                        "Downloaded SSL PFX beside application: {Path}",
                        appPfxPath);

                    return appPfxPath;
                }

                bool downloadedTemp =
                    await TryDownloadFileAsync(
                        pfxUrl,
                        tempPfxPath,
                        cancellationToken);

                if (downloadedTemp &&
                    IsValidPfx(tempPfxPath))
                {
                    _logger.LogInformation(
                        "Downloaded SSL PFX to temp directory: {Path}",
                        tempPfxPath);

                    return tempPfxPath;
                }

                _logger.LogWarning(
                    "Downloaded Calroria 6 PFX certificate is not valid.");

                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into null, so a caller can stop the
                // whole search.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure yields null, so a caller can use a different certificate.
                _logger.LogWarning(
                    ex,
                    "Could not prepare Calroria SSL PFX certificate.");

                return null;
            }
        }

        /// <summary>
        /// Returns true only when the file exists, opens with PfxPassword, carries a private key
        /// and the current UTC time lies within its validity window. Every failure is logged and
        /// returns false instead of throwing.
        /// </summary>
        private bool IsValidPfx(
            string path)
        {
            if (!File.Exists(path))
                return false;

            try
            {
                // EphemeralKeySet keeps the private key in memory instead of persisting it, and
                // the using statement disposes the certificate once the check ends.
                using var cert =
                    new X509Certificate2(
                        path,
                        PfxPassword,
                        X509KeyStorageFlags.MachineKeySet |
                        X509KeyStorageFlags.EphemeralKeySet);

                if (!cert.HasPrivateKey)
                {
                    _logger.LogWarning(
                        "PFX exists but has no private key: {Path}",
                        path);

                    return false;
                }

                DateTimeOffset now =
                    DateTimeOffset.UtcNow;

                // NotBefore and NotAfter are local times, and wrapping them keeps their offset, so
                // the comparison with UtcNow is on the same instant. NotAfter itself already
                // counts as expired: with NotAfter at 12:00 UTC and now at exactly 12:00, the
                // check returns false.
                if (now < new DateTimeOffset(cert.NotBefore) ||
                    now >= new DateTimeOffset(cert.NotAfter))
                {
                    _logger.LogWarning(
                        "PFX exists but is not time-valid. Path={Path}, NotBefore={NotBefore}, NotAfter={NotAfter}",
                        path,
                        cert.NotBefore,
                        cert.NotAfter);

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "PFX exists but could not be loaded: {Path}",
                    path);

                return false;
            }
        }

        /// <summary>
        /// Overwrites any existing file in the app directory. Errors are logged rather than thrown,
        /// so the caller can still return the temp path.
        /// </summary>
        private void TryCopyToAppDirectory(
            string sourcePath,
            string appPfxPath)
        {
            try
            {
                File.Copy(
                    sourcePath,
                    appPfxPath,
                    overwrite: true);

                _logger.LogInformation(
                    "Copied SSL PFX from temp to application directory. Source={Source}, Destination={Destination}",
                    sourcePath,
                    appPfxPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Could not copy SSL PFX to application directory. Source={Source}, Destination={Destination}",
                    sourcePath,
                    appPfxPath);
            }
        }

        /// <summary>
        /// Downloads the manifest, strips anything before the first tag and parses it. It returns
        /// null when the download fails, the content is blank or parsing fails. The matched path
        /// text is returned as is and used directly as the download URL.
        /// </summary>
        private async Task<string?>
            GetCalroria6PfxUrlFromDalnobexXmlAsync(
                CancellationToken cancellationToken)
        {
            string? xml =
                await TryDownloadStringAsync(
                    DalnobexXmlHttpsUrl,
                    cancellationToken);

            if (string.IsNullOrWhiteSpace(xml))
                return null;

            // XDocument.Parse rejects text before the first markup, so a byte-order mark or stray
            // characters would otherwise make the whole manifest unusable.
            xml = TrimLeadingJunkToFirstTag(xml);

            try
            {
                var doc =
                    XDocument.Parse(xml);

                // Takes the first non-blank path under dalnobex/calroria6 whose value ends with the
                // PFX file name, ignoring case; null when none match.
                return doc.Descendants("dalnobex")
                    .Descendants("calroria6")
                    .Descendants("path")
                    .Select(x => x.Value?.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .FirstOrDefault(
                        x => x!.EndsWith(
                            PfxFileName,
                            StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Could not parse DALNOBEX XML.");

                return null;
            }
        }

        /// <summary>
        /// Returns the body on a success status, and null on any other status or exception. It
        /// rethrows only when the caller's own token is cancelled, so an HttpClient timeout returns
        /// null.
        /// </summary>
        private async Task<string?> TryDownloadStringAsync(
            string url,
            CancellationToken cancellationToken)
        {
            try
            {
                using var response =
                    await _httpClient.GetAsync(
                        url,
                        cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning(
                        "Download failed. Url={Url}, StatusCode={StatusCode}",
                        url,
                        response.StatusCode);

                    return null;
                }

                return await response.Content.ReadAsStringAsync(
                    cancellationToken);
            }
            catch (Exception ex)
            {
                cancellationToken.ThrowIfCancellationRequested();

                _logger.LogWarning(
                    ex,
                    "Download failed. Url={Url}",
                    url);

                return null;
            }
        }

        /// <summary>
        /// Streams the response into savePath and returns true once the copy finishes, without
        /// checking the content. Callers run IsValidPfx afterwards.
        /// </summary>
        private async Task<bool> TryDownloadFileAsync(
            string url,
            string savePath,
            CancellationToken cancellationToken)
        {
            try
            {
                // ResponseHeadersRead lets the status be checked before the body is read, and the
                // body is then streamed to disk rather than held whole in memory.
                using var response =
                    await _httpClient.GetAsync(
                        url,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning(
                        "Download failed. Url={Url}, StatusCode={StatusCode}",
                        url,
                        response.StatusCode);

                    return false;
                }

                var directory =
                    Path.GetDirectoryName(savePath);

                // Skipped when the path has no directory part.
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                await using var input =
                    await response.Content
                        .ReadAsStreamAsync(
                            cancellationToken);

                // File.Create truncates any existing file, so old bytes never mix with the new
                // download.
                await using var output =
                    File.Create(savePath);

                await input.CopyToAsync(
                    output,
                    cancellationToken);

                _logger.LogInformation(
                    "Downloaded SSL PFX. Url={Url}, Path={Path}",
                    url,
                    savePath);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Download failed. Url={Url}, Path={Path}",
                    url,
                    savePath);

                // A partly written file is removed so a later validity check does not load a
                // truncated PFX; a delete failure is ignored so the method still reports false, or
                // throws when the caller cancelled.
                try
                {
                    if (File.Exists(savePath))
                    {
                        File.Delete(savePath);
                    }
                }
                catch
                {
                }

                cancellationToken.ThrowIfCancellationRequested();
                return false;
            }
        }

        private static string TrimLeadingJunkToFirstTag(
            string value)
        {
            if (value.Length > 0 && value[0] == '\uFEFF')
                value = value.Substring(1);

            int firstTag = value.IndexOf('<');

            return firstTag > 0
                ? value.Substring(firstTag)
                : value;
        }
    }
}
