/*
 * Checks for, downloads, verifies and stages launcher updates. LauncherUpdatePolicy decides from
 * version numbers whether an update is needed and whether it may be skipped. UpdateClient fetches
 * the manifest and hands it to UpdateSecurity.VerifyManifest. DownloadAndStageAsync then downloads
 * or reuses the package, verifies its size and hash, extracts it through FileSystemSafety and, if
 * required, checks the entry point's Authenticode signature with AuthenticodeVerifier.
 * RestartArgumentProtection encrypts restart arguments under the current Windows user so they can
 * travel inside an ApplyUpdateRequest.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text;

namespace QuataNo.RealLauncher.Update
{
    public static class LauncherUpdatePolicy
    {
        /// <summary>
        /// Returns None when the installed version is at or above the target. Returns Optional only
        /// when the manifest is not mandatory and the installed version is at least MinimumVersion;
        /// otherwise it returns Mandatory. For target 1.3.0 with minimum 1.1.0 and Mandatory false,
        /// 1.2.0 gets Optional and 1.0.0 gets Mandatory. MinimumVersion is parsed only when an
        /// update is due.
        /// </summary>
        public static LauncherUpdateDisposition Determine(string installedVersion, LauncherUpdateManifest manifest)
        {
            UpdateVersion installed = UpdateVersion.Parse(installedVersion), target = UpdateVersion.Parse(manifest.Version);
            if (installed.CompareTo(target) >= 0) return LauncherUpdateDisposition.None;
            UpdateVersion minimum = UpdateVersion.Parse(manifest.MinimumVersion);
            return !manifest.Mandatory && installed.CompareTo(minimum) >= 0 ? LauncherUpdateDisposition.Optional : LauncherUpdateDisposition.Mandatory;
        }
    }

    public static class RestartArgumentProtection
    {
        /// <summary>
        /// Serializes the arguments to UTF-8 JSON, encrypts them with DPAPI for the current user
        /// and returns Base64, then zeroes the plaintext buffer. Read uses the request's
        /// HealthToken as the entropy context, so that same token must be passed here as context.
        /// </summary>
        public static string Protect(string[] arguments, string context)
        {
            Validate(arguments); byte[] json = JsonSerializer.SerializeToUtf8Bytes(arguments);
            try { return Convert.ToBase64String(ProtectedData.Protect(json, Entropy(context), DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        public static string[] Read(ApplyUpdateRequest request)
        {
            // Without protected arguments, the plain list is validated and used as it is. With
            // them, the plain list must be empty and the Base64 text at most 65,536 characters.
            if (request.ProtectedRestartArguments == null) { Validate(request.RestartArguments); return request.RestartArguments; }
            if (request.RestartArguments.Length != 0 || request.ProtectedRestartArguments.Length > 65_536) throw new UpdateSecurityException("업데이트 실행 인수가 올바르지 않습니다.");
            // Decryption succeeds only under the same user and with the same HealthToken, because
            // both the DPAPI scope and the entropy must match those used by Protect.
            byte[] json = ProtectedData.Unprotect(Convert.FromBase64String(request.ProtectedRestartArguments), Entropy(request.HealthToken), DataProtectionScope.CurrentUser);
            try { var arguments = JsonSerializer.Deserialize<string[]>(json) ?? throw new UpdateSecurityException("실행 인수가 없습니다."); Validate(arguments); return arguments; }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        /// <summary>
        /// The entropy is a SHA-256 of a fixed prefix plus the context, so each context yields its
        /// own 32-byte value.
        /// </summary>
        private static byte[] Entropy(string context) => SHA256.HashData(Encoding.UTF8.GetBytes("QuataNo.RestartArguments.v1:" + context));
        /// <summary>
        /// Allows at most 64 non-null arguments totalling at most 16,384 characters.
        /// </summary>
        private static void Validate(string[] arguments)
        {
            if (arguments == null || arguments.Length > 64 || arguments.Any(a => a == null) || arguments.Sum(a => a.Length) > 16 * 1024)
                throw new UpdateSecurityException("업데이트 실행 인수가 너무 깁니다.");
        }
    }

    public sealed class UpdateClient : IDisposable
    {
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(150);
        private readonly HttpClient _httpClient; private readonly UpdateSettings _settings;
        public UpdateClient(UpdateSettings settings, HttpMessageHandler? handler = null)
        {
            _settings = settings; _httpClient = handler == null ? new HttpClient() : new HttpClient(handler);
            // The timeout is at least 5 seconds whatever CheckTimeoutSeconds says. It applies to
            // every request this client sends, including package downloads.
            _httpClient.Timeout = TimeSpan.FromSeconds(Math.Max(5, settings.CheckTimeoutSeconds));
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("RealLauncher-Updater/1.0");
        }
        public async Task<VerifiedManifest> GetManifestAsync(CancellationToken cancellationToken = default)
        {
            Uri manifestUri = ValidateDownloadUri(_settings.ManifestUrl);
            byte[] bytes;
            // File URIs get past ValidateDownloadUri only when AllowInsecureLoopback is set.
            if (manifestUri.IsFile)
            {
                bytes = await File.ReadAllBytesAsync(manifestUri.LocalPath, cancellationToken);
            }
            else
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, manifestUri);
                ApplyDeliveryAuthorization(request, manifestUri);
                // Update metadata must represent the newest release. Do not accept a cached CDN/proxy copy.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using HttpResponseMessage response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            }
            // The raw bytes go to verification unparsed, and the VerifiedManifest it returns is
            // what DownloadAndStageAsync takes.
            return UpdateSecurity.VerifyManifest(bytes, _settings);
        }

        /// <summary>
        /// Uses updateRoot\downloads\{version}.zip for the package and a fresh
        /// updateRoot\staging\{version}-{guid} directory per call, and returns the staging path.
        /// </summary>
        public async Task<string> DownloadAndStageAsync(VerifiedManifest verified, string updateRoot, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default, UpdateOperationControl? operationControl = null)
        {
            string version = verified.Manifest.Version; string downloads = Path.Combine(updateRoot, "downloads"); string stagingParent = Path.Combine(updateRoot, "staging");
            Directory.CreateDirectory(downloads); Directory.CreateDirectory(stagingParent);
            string package = Path.Combine(downloads, version + ".zip"); bool alreadyVerified = false;
            // A package left by an earlier call is reused only if it passes the size and hash
            // check. Otherwise it is deleted and downloaded again.
            if (File.Exists(package))
            {
                try { await UpdateSecurity.VerifyFileAsync(package, verified.Manifest.Package.Size, verified.Manifest.Package.Sha256, cancellationToken); alreadyVerified = true; }
                catch (UpdateSecurityException) { File.Delete(package); }
            }
            if (!alreadyVerified)
                await DownloadFileAsync(ValidateDownloadUri(verified.Manifest.Package.Url), package, verified.Manifest.Package.Size, progress, cancellationToken, operationControl);
            progress?.Report(new UpdateProgress("verifying", verified.Manifest.Package.Size, verified.Manifest.Package.Size, 100, "업데이트 패키지 해시와 서명을 확인하는 중"));
            // Verification runs again however the package arrived, so extraction only ever sees a
            // file matching the manifest.
            await UpdateSecurity.VerifyFileAsync(package, verified.Manifest.Package.Size, verified.Manifest.Package.Sha256, cancellationToken);
            // A new GUID gives each attempt its own directory, which extraction needs because it
            // creates every file with CreateNew.
            string staging = Path.Combine(stagingParent, $"{version}-{Guid.NewGuid():N}");
            progress?.Report(new UpdateProgress("extracting", 0, verified.Manifest.Package.Size, 0, "새 버전 파일을 준비하는 중"));
            var extractProgress = progress == null ? null : new InlineProgress<(long Extracted, long Total)>(value => progress.Report(new UpdateProgress("extracting", value.Extracted, value.Total, value.Total == 0 ? 0 : value.Extracted * 100.0 / value.Total, "새 버전 파일을 준비하는 중")));
            // Any failure from extraction through the signature check deletes the staging
            // directory and rethrows.
            try
            {
                await Task.Run(() => FileSystemSafety.ExtractZipSafelyAsync(package, staging, _settings.MaximumExtractedBytes, _settings.MaximumArchiveEntries, _settings.MaximumCompressionRatio, cancellationToken, operationControl, extractProgress), cancellationToken);
                // EntryPoint goes through ResolveUnderRoot, so the manifest cannot name a file
                // outside the staging directory.
                string entryPoint = FileSystemSafety.ResolveUnderRoot(staging, verified.Manifest.EntryPoint);
                if (!File.Exists(entryPoint)) throw new UpdateSecurityException("업데이트 패키지에 실행 파일이 없습니다.");
                if (_settings.RequireAuthenticode && !await Task.Run(() => AuthenticodeVerifier.IsTrusted(entryPoint, _settings.AuthenticodePublisherThumbprints), cancellationToken))
                    throw new UpdateSecurityException("새 버전의 Windows 코드 서명을 신뢰할 수 없습니다.");
            } catch { FileSystemSafety.TryDeleteDirectory(staging); throw; }
            progress?.Report(new UpdateProgress("ready", verified.Manifest.Package.Size, verified.Manifest.Package.Size, 100, "업데이트 적용 준비 완료"));
            return staging;
        }

        private async Task DownloadFileAsync(Uri uri, string destination, long expectedSize, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken, UpdateOperationControl? operationControl)
        {
            // File sources are copied whole, with no resume and no rate limit.
            if (uri.IsFile) { await CopyLocalAsync(uri.LocalPath, destination, expectedSize, progress, cancellationToken, operationControl); return; }
            // Downloads go to a .partial file that survives failures and is resumed next time. A
            // partial larger than expected is discarded. One of exactly the expected size skips
            // the request and goes straight to the size check.
            string partial = destination + ".partial"; long existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            if (existing > expectedSize) { File.Delete(partial); existing = 0; }
            if (existing < expectedSize)
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
                ApplyDeliveryAuthorization(request, uri);
                // Resume example: with 40,000,000 of 100,000,000 bytes on disk, this sends Range
                // bytes=40000000-. A 206 reply is appended. Any other success reply resets
                // existing, and FileMode.Create truncates the partial.
                if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
                using HttpResponseMessage response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (existing > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent) existing = 0;
                response.EnsureSuccessStatusCode();
                await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken); await using FileStream output = new FileStream(partial, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
                await CopyWithProgressAsync(input, output, existing, expectedSize, progress, cancellationToken, _settings.MaximumDownloadBytesPerSecond, operationControl);
            }
            // Only a partial of exactly the manifest size is moved over the destination.
            if (!File.Exists(partial) || new FileInfo(partial).Length != expectedSize) throw new IOException("업데이트 패키지 다운로드 크기가 예상과 다릅니다.");
            File.Move(partial, destination, overwrite: true);
        }
        private static async Task CopyLocalAsync(string source, string destination, long expectedSize, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken, UpdateOperationControl? operationControl)
        { await using FileStream input = File.OpenRead(source); await using FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous); await CopyWithProgressAsync(input, output, 0, expectedSize, progress, cancellationToken, 0, operationControl); }
        /// <summary>
        /// initial is the byte count already on disk, so progress is measured against the whole
        /// file while throttling counts only sessionBytes from this call.
        /// </summary>
        private static async Task CopyWithProgressAsync(Stream input, Stream output, long initial, long total, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken, long maximumBytesPerSecond, UpdateOperationControl? operationControl)
        {
            byte[] buffer = new byte[128 * 1024]; long received = initial; long sessionBytes = 0; Stopwatch timer = Stopwatch.StartNew(); TimeSpan lastReport = -ProgressInterval;
            while (true)
            {
                if (operationControl != null) await operationControl.WaitIfPausedAsync(cancellationToken);
                int read = await input.ReadAsync(buffer, cancellationToken); if (read <= 0) break;
                // Throws as soon as more bytes than total arrive.
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken); received += read; if (received > total) throw new IOException("다운로드 데이터가 매니페스트 크기를 초과했습니다.");
                sessionBytes += read;
                if (maximumBytesPerSecond > 0)
                {
                    // Throttle example: at 1,000,000 bytes per second, 4,000,000 session bytes may
                    // not finish before 4 s, so if 2.5 s have passed the loop waits 1.5 s. A limit
                    // of zero disables throttling.
                    TimeSpan minimumElapsed = TimeSpan.FromSeconds((double)sessionBytes / maximumBytesPerSecond);
                    TimeSpan delay = minimumElapsed - timer.Elapsed;
                    if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellationToken);
                }
                // lastReport starts one interval in the past, so the first chunk reports at once.
                // After that, reports come at most every 150 ms, plus one when received reaches
                // total.
                if (progress != null && (received == total || timer.Elapsed - lastReport >= ProgressInterval)) { lastReport = timer.Elapsed; progress.Report(new UpdateProgress("downloading", received, total, total == 0 ? 0 : received * 100.0 / total, "새 버전 다운로드 중")); }
            }
        }
        /// <summary>
        /// When a token is configured, it is sent only to the manifest's scheme, host and port. A
        /// request to anywhere else throws instead of going out without the token.
        /// </summary>
        private void ApplyDeliveryAuthorization(HttpRequestMessage request, Uri uri)
        {
            if (string.IsNullOrWhiteSpace(_settings.DeliveryBearerToken)) return;
            Uri manifestUri = new Uri(_settings.ManifestUrl, UriKind.Absolute);
            if (!string.Equals(uri.Scheme, manifestUri.Scheme, StringComparison.OrdinalIgnoreCase) || !string.Equals(uri.Host, manifestUri.Host, StringComparison.OrdinalIgnoreCase) || uri.Port != manifestUri.Port)
                throw new UpdateSecurityException("인증된 게임 패키지가 허용되지 않은 다운로드 호스트를 참조합니다.");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.DeliveryBearerToken);
        }

        private Uri ValidateDownloadUri(string value)
        {
            // HTTPS is always accepted, and file or loopback HTTP URIs only when
            // AllowInsecureLoopback is set. Anything else throws.
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)) throw new UpdateSecurityException("업데이트 다운로드 주소가 올바르지 않습니다.");
            if (uri.Scheme == Uri.UriSchemeHttps) return uri;
            if (_settings.AllowInsecureLoopback && (uri.IsFile || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))) return uri;
            throw new UpdateSecurityException("업데이트에는 HTTPS 주소만 사용할 수 있습니다.");
        }
        public void Dispose() => _httpClient.Dispose();
    }

    public static class AuthenticodeVerifier
    {
        private static readonly Guid GenericVerifyAction = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// Sequential layout makes the fields marshal in declared order, as the native
        /// WinVerifyTrust structures expect. StructureSize carries each struct's marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct WinTrustData
        {
            public uint StructureSize; public IntPtr PolicyCallbackData; public IntPtr SipClientData;
            public uint UiChoice; public uint RevocationChecks; public uint UnionChoice; public IntPtr FileInfo;
            public uint StateAction; public IntPtr StateData; public IntPtr UrlReference; public uint ProviderFlags;
            public uint UiContext;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WinTrustFileInfo
        {
            public uint StructureSize; public IntPtr FilePath; public IntPtr FileHandle; public IntPtr KnownSubject;
        }
        [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(IntPtr windowHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData trustData);
        /// <summary>
        /// Returns true only when WinVerifyTrust reports success and the signing certificate's
        /// thumbprint is in the allowed list. A non-Windows system, a missing file, an empty
        /// allowed list or any exception gives false.
        /// </summary>
        public static bool IsTrusted(string path, IReadOnlyCollection<string> allowedPublisherThumbprints)
        {
            if (!OperatingSystem.IsWindows() || !File.Exists(path)) return false;
            IntPtr pathPtr = IntPtr.Zero; IntPtr fileInfoPtr = IntPtr.Zero;
            try
            {
                pathPtr = Marshal.StringToCoTaskMemUni(Path.GetFullPath(path));
                WinTrustFileInfo fileInfo = new WinTrustFileInfo { StructureSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = pathPtr };
                // The path string and the file-info block live in unmanaged memory for the native
                // call and are freed in finally on every path.
                fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>()); Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                WinTrustData data = new WinTrustData { StructureSize = (uint)Marshal.SizeOf<WinTrustData>(), UiChoice = 2, RevocationChecks = 1, UnionChoice = 1, FileInfo = fileInfoPtr, StateAction = 0, ProviderFlags = 0x00000080, UiContext = 0 };
                int status = WinVerifyTrust(IntPtr.Zero, GenericVerifyAction, ref data);
                if (status != 0 || allowedPublisherThumbprints.Count == 0) return false;
                using X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                string actual = NormalizeThumbprint(cert.Thumbprint);
                return allowedPublisherThumbprints.Any(allowed => string.Equals(NormalizeThumbprint(allowed), actual, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
            finally { if (fileInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPtr); if (pathPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(pathPtr); }
        }
        private static string NormalizeThumbprint(string value) => value.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
    }
}
