/*
 * Keeps one refresh token in session.dat, encrypted with DPAPI for the current Windows user plus a
 * fixed entropy. The constructor picks the directory and may copy a legacy session.dat in once.
 * SaveAsync writes a temporary file and moves it over the old one. ReadAsync returns null when the
 * file is missing or unreadable, and deletes a file it cannot decrypt. Plaintext byte buffers are
 * zeroed after use.
 */
using System.Security.Cryptography;
using QuataNo.RealLauncher.Shared;

namespace QuataNo.RealLauncher.Infrastructure.Security;

public sealed class RefreshTokenStore {
    /// <summary>
    /// Must match the value used when the file was written; any other value makes decryption fail,
    /// and ReadAsync then deletes the file.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("QuataNo.RealLauncher.RefreshToken.v1");
    private readonly string _tokenPath;

    public RefreshTokenStore(string? storageDirectory = null, bool migrateLegacyData = true) {
        // Legacy directory migration runs only for the default location, not for a caller-supplied
        // directory.
        if (storageDirectory is null) {
            LauncherDataPaths.MigrateLegacyDirectories();
        }

        string directory = storageDirectory ?? LauncherDataPaths.CurrentDirectory;
        _tokenPath = Path.Combine(directory, "session.dat");
        if (migrateLegacyData) {
            MigrateLegacyToken();
        }
    }

    private void MigrateLegacyToken() {
        if (File.Exists(_tokenPath)) {
            return;
        }

        // The first legacy directory, in listed order, that holds the file wins.
        string? legacyPath = LauncherDataPaths.LegacyDirectories
            .Select(directory => Path.Combine(directory, "session.dat"))
            .FirstOrDefault(File.Exists);
        if (legacyPath is null) {
            return;
        }

        try {
            Directory.CreateDirectory(Path.GetDirectoryName(_tokenPath)!);
            // If a current file appears between the check and the copy, the copy throws
            // IOException, which is swallowed below.
            File.Copy(legacyPath, _tokenPath, overwrite: false);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // The legacy file remains available if the current profile cannot be updated.
        }
    }

    public async Task SaveAsync(string refreshToken, CancellationToken cancellationToken) {
        Directory.CreateDirectory(Path.GetDirectoryName(_tokenPath) ?? throw new InvalidOperationException("세션 저장 경로가 올바르지 않습니다."));
        byte[] plain = System.Text.Encoding.UTF8.GetBytes(refreshToken);
        try {
            byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            string temporaryPath = _tokenPath + ".tmp";
            await File.WriteAllBytesAsync(temporaryPath, encrypted, cancellationToken);
            // The target is replaced only after the full write, so a half-written file never takes
            // the name session.dat.
            File.Move(temporaryPath, _tokenPath, overwrite: true);
        } finally {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public async Task<string?> ReadAsync(CancellationToken cancellationToken) {
        if (!File.Exists(_tokenPath)) {
            return null;
        }

        try {
            byte[] encrypted = await File.ReadAllBytesAsync(_tokenPath, cancellationToken);
            byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            try {
                return System.Text.Encoding.UTF8.GetString(plain);
            } finally {
                CryptographicOperations.ZeroMemory(plain);
            }
        } catch (CryptographicException) {
            Delete();
            return null;
        } catch (IOException) {
            return null;
        }
    }

    public void Delete() {
        try {
            if (File.Exists(_tokenPath)) {
                File.Delete(_tokenPath);
            }
        } catch (IOException) {
            // A locked cache file should not block logout or shutdown.
        } catch (UnauthorizedAccessException) {
            // A protected launcher folder should not block logout or shutdown.
        }
    }
}
