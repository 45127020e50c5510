/*
 * Creates fonts in the application typeface, loaded once from a file beside the executable, else
 * from an embedded resource, else from the FallbackFontStream delegate, which therefore has to be
 * set before the first Create call. When nothing loads, the system message box font or the generic
 * sans-serif family is used instead.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace QuataNo.Fonts;


internal static class AppFont
{
    private const string FontFileName = "42dotSans-Variable.ttf";
    private const string EmbeddedResourceName = "QuataNo.Fonts.42dotSans-Variable.ttf";
    private static readonly object SyncRoot = new();
    private static readonly PrivateFontCollection FontCollection = new();
    /// <summary>
    /// Never freed, so the font bytes stay pinned at the address the collection was given.
    /// </summary>
    private static GCHandle _fontMemory;
    private static FontFamily? _family;
    private static bool _initialized;

    public static Font Create(float size, FontStyle style = FontStyle.Regular)
    {
        EnsureLoaded();
        // The ??= caches the system fallback in _family, so later calls reuse it.
        var family = _family
            ??= SystemFonts.MessageBoxFont?.FontFamily
            ?? FontFamily.GenericSansSerif;

        try
        {
            return new Font(family, size, style, GraphicsUnit.Point);
        }
        catch (ArgumentException)
        {
            // A family lacking the requested style makes the Font constructor throw
            // ArgumentException, so Regular is used instead.
            return new Font(family, size, FontStyle.Regular, GraphicsUnit.Point);
        }
    }

    private static void EnsureLoaded()
    {
        if (_initialized)
            return;

        lock (SyncRoot)
        {
            // Rechecked under the lock because another thread may have finished loading while this
            // one waited.
            if (_initialized)
                return;

            foreach (var path in CandidateFontPaths())
            {
                if (File.Exists(path))
                {
                    FontCollection.AddFontFile(path);
                    _family = FontCollection.Families.FirstOrDefault();
                    if (_family is not null)
                    {
                        _initialized = true;
                        return;
                    }
                }
            }

            using var stream = typeof(AppFont).Assembly.GetManifestResourceStream(EmbeddedResourceName)
                ?? FallbackFontStream?.Invoke();
            if (stream is not null)
            {
                // Length needs a seekable stream.
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                _fontMemory = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                FontCollection.AddMemoryFont(_fontMemory.AddrOfPinnedObject(), bytes.Length);
                _family = FontCollection.Families.FirstOrDefault();
            }

            // Set even if nothing loaded, so a failed load is never retried.
            _initialized = true;
        }
    }

    public static Func<Stream?>? FallbackFontStream { get; set; }

    private static IEnumerable<string> CandidateFontPaths()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", FontFileName);
    }
}
