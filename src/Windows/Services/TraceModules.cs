using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Services;

// Server-filebase content bundles for the trace param. v4 is the gamesandbox
// WASM runtime (spawned as `gamesandbox.exe` next to the terminator binary) with
// the game compiled into a client-cached wasm module.
//
// Bundles are cached by sha256 (`<sha256>.wasm` for modules, `<sha256>.bin`
// for assets) with a JSON provenance sidecar next to each cached file.
// Env overrides (dev): TERMINATOR_TRACE_HOST = runtime path.
public static class TraceModules
{
  public const int MaxModuleBytes = 16_777_216; // 16 MB
  public const int MaxAssetBytes = 67_108_864;  // 64 MB per asset bundle
  // Manual-import cap. Well above Auto's 64 MB assets — bundled games can be
  // large. Only applies to terminator-imported files; auto-cached files remain
  // capped by MaxAssetBytes.
  public const long MaxImportBytes = 1L << 30; // 1 GiB
  public static string DataDir(string id)
    => Path.Combine(AppSettings.GetAppDataDir(), "trace", id);
  // Installed next to the terminator binary. TERMINATOR_TRACE_HOST overrides
  // for dev (e.g. a run-trace launcher).
  public static string? HostPath => FirstExisting(
    Environment.GetEnvironmentVariable("TERMINATOR_TRACE_HOST") ?? "",
    Path.Combine(AppContext.BaseDirectory, "trace", "gamesandbox.exe"));
  public static string CacheDir => DataDir("cache");
  public static string CachedModulePath(string sha256) => Path.Combine(CacheDir, sha256 + ".wasm");
  public static string CachedAssetPath(string sha256) => Path.Combine(CacheDir, sha256 + ".bin");

  public static string StorePath(string id)
  {
    // Bounded filesystem identity: only ASCII letters, digits, '-' and '_',
    // at most 32 chars.
    var clean = new string(id
      .Where(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')
      .Take(32).ToArray());
    // An id with no allowed characters falls back to a fixed name. Such ids therefore share one
    // store file.
    if (clean.Length == 0) clean = "module";
    // The 32-character cap also means that ids which agree on their first 32 allowed characters
    // map to the same file.
    return Path.Combine(DataDir("store"), clean + ".bin");
  }

  private static FileInfo[] CachedFiles() => Directory.Exists(CacheDir)
    ? [.. new DirectoryInfo(CacheDir).GetFiles("*.wasm"),
       .. new DirectoryInfo(CacheDir).GetFiles("*.bin")] : [];
  public static long GetCacheSize() => CachedFiles().Sum(f => f.Length);
  public static int GetCachedModuleCount() => CachedFiles().Length;

  // True if `path` resolves to the same full path as one of `paths`.
  // Both ClearCache and EnforceCacheLimit skip those.
  public static bool IsInUse(string path, System.Collections.Generic.IEnumerable<string> paths)
    => paths.Any(k => k != null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(k), StringComparison.Ordinal));

  public static void ClearCache(params string[] keep)
  {
    // Only `.wasm` and `.bin` files are considered here. Sidecars are handled in the sweep below.
    foreach (var path in CachedFiles().Select(f => f.FullName))
    {
      // Skip anything still in use by a running launch.
      if (IsInUse(path, keep)) continue;
      try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      // The sidecar is removed even when the file delete failed. A surviving file then lists with
      // no module id.
      DeleteMeta(path);
    }
    // Orphaned sidecars whose cached file is gone. Only touch `.json`.
    if (!Directory.Exists(CacheDir)) return;
    foreach (var junk in new DirectoryInfo(CacheDir).GetFiles("*.json"))
    {
      // Removing the ".json" suffix gives the cached file this sidecar belongs to, because
      // MetaPath appends ".json" to the full cached path.
      var bin = junk.FullName[..^".json".Length];
      if (!File.Exists(bin))
        try { junk.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
  }

  // Evict LRU auto-cached files until total cache size fits the limit.
  // Imported files are EXCLUDED from cleanup entirely (not just from the cap):
  // they're never counted as evictable NOR as inflating the auto-cached total.
  // Otherwise big bundled imports (the whole point of the raised cap) would crowd
  // out — and get deleted in favor of — smaller, easier-to-re-download auto ones.
  public static void EnforceCacheLimit(int limitMb, params string[] keep)
  {
    // A limit of zero or less means no limit, so nothing is evicted.
    if (!Directory.Exists(CacheDir) || limitMb <= 0) return;
    // Widened to long before multiplying. For example 4096 MB gives 4,294,967,296 bytes, which
    // would overflow int.
    long limitBytes = (long)limitMb * 1024 * 1024;
    // Oldest LastWriteTimeUtc first. WasmModule refreshes that time on each launch, so it works as
    // the last-used stamp.
    var files = CachedFiles().Where(f => !IsImported(f.FullName)).OrderBy(f => f.LastWriteTimeUtc).ToList();
    long total = files.Sum(f => f.Length);
    foreach (var f in files)
    {
      // Checked before each deletion, so eviction stops as soon as the total fits. Files that are
      // in use or fail to delete stay counted, and the loop may end still above the limit.
      if (total <= limitBytes) break;
      if (IsInUse(f.FullName, keep)) continue;
      // Length is read before Delete because the FileInfo is no longer useful after the file is
      // gone. The total only shrinks when the delete succeeds.
      try { long s = f.Length; f.Delete(); total -= s; DeleteMeta(f.FullName); }
      catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
  }

  private static string MetaPath(string cachedPath) => cachedPath + ".json";
  private static string FormatTime(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
  /// <summary>
  /// Times without a zone are read as UTC, matching the "Z" format FormatTime writes. Unparseable
  /// text gives null, and the caller falls back to the file's write time.
  /// </summary>
  private static DateTime? ParseTime(string? text) => DateTime.TryParse(text, CultureInfo.InvariantCulture,
    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time) ? time : null;

  // Provenance sidecar: FIRST/LAST cached + their BBS.
  // Best-effort; a failed write must never block a launch.
  private sealed class CacheMeta
  {
    [JsonPropertyName("module")] public string? Module { get; set; }
    // "module" / "asset" (Auto) or "imported" (terminator-imported).
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("bbs")] public string? Bbs { get; set; }
    [JsonPropertyName("firstCached")] public string? FirstCached { get; set; }
    [JsonPropertyName("lastUsed")] public string? LastUsed { get; set; }
    // Imported-only: the name given on first import.
    [JsonPropertyName("name")] public string? Name { get; set; }
    // Verified BBS keys this asset may be attached under. Grows as the same
    // bytes are imported under another BBS; the record is otherwise shared.
    [JsonPropertyName("grants")] public List<string>? Grants { get; set; }
  }

  // Records the module id, size, first BBS and first/last use times in the sidecar.
  public static void RecordUse(string cachedPath, string moduleId, bool isAsset, string bbs)
  {
    try
    {
      var entry = new FileInfo(cachedPath);
      if (!entry.Exists) return;
      var meta = ReadMeta(cachedPath) ?? new();
      string now = FormatTime(DateTime.UtcNow);
      // Display-only, capped at 64 chars.
      meta.Module = moduleId.Length > 64 ? moduleId[..64] : moduleId;
      // Once a record is "imported" it keeps that kind. Otherwise a later launch would turn it
      // back into an evictable auto entry.
      if (meta.Kind != "imported") meta.Kind = isAsset ? "asset" : "module"; // never clobber an import
      meta.Size = entry.Length;
      // The first non-blank BBS is kept. Later uses under another BBS do not replace it.
      if (string.IsNullOrWhiteSpace(meta.Bbs) && !string.IsNullOrWhiteSpace(bbs)) meta.Bbs = bbs.Trim();
      // Set on the first record only. LastUsed is updated on every call.
      meta.FirstCached ??= now;
      meta.LastUsed = now;
      File.WriteAllText(MetaPath(cachedPath), JsonSerializer.Serialize(meta));
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }

  public sealed record CacheEntry(string Path, bool IsAsset, long Size, string? ModuleId, string? Bbs, DateTime LastUsedUtc,
    // imported entries carry the user-chosen label + grant count; both void otherwise.
    bool Imported = false, string? Name = null, int GrantCount = 0);

  // One row per cached bundle, manager-facing. Plain cached files without
  // a sidecar still list, with no module id.
  public static IReadOnlyList<CacheEntry> ListCache()
    => CachedFiles()
      .Select(f =>
      {
        var meta = ReadMeta(f.FullName);
        // Normalize blank sidecar text: "" Bbs would otherwise reach the UI as
        // a falsy-but-non-null empty line instead of the "unknown" fallback.
        string? bbs = string.IsNullOrWhiteSpace(meta?.Bbs) ? null : meta.Bbs;
        return new CacheEntry(f.FullName,
          f.Extension.Equals(".bin", StringComparison.OrdinalIgnoreCase),
          f.Length, meta is not null && !string.IsNullOrWhiteSpace(meta.Module) ? meta.Module : null, bbs,
          ParseTime(meta?.LastUsed) ?? f.LastWriteTimeUtc,
          meta?.Kind == "imported",
          meta?.Name,
          meta?.Grants?.Count ?? 0);
      })
      .OrderBy(e => e.ModuleId == null ? 1 : 0).ThenBy(e => e.ModuleId, StringComparer.OrdinalIgnoreCase)
      .ThenBy(e => e.IsAsset ? 1 : 0)
      .ThenByDescending(e => e.Size)
      .ToList();

  // Only deletes a file that is actually one of the cached files and is not
  // still in use. Returns whether the removal completed.
  public static bool DeleteCached(string path, IEnumerable<string> inUse)
  {
    var file = new FileInfo(path);
    // The path must match an existing cached file's full path exactly. Any other path, such as a
    // sidecar, temp file or store file, is refused.
    if (!CachedFiles().Any(f => string.Equals(f.FullName, file.FullName, StringComparison.Ordinal)) || IsInUse(file.FullName, inUse)) return false;
    try { file.Delete(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    DeleteMeta(file.FullName);
    return true;
  }

  // --- Imports ---

  public static bool IsImported(string cachedPath) => ReadMeta(cachedPath)?.Kind == "imported";
  /// <summary>
  /// Grant keys are matched case-insensitively, the same way RecordImport stores them. A missing or
  /// unreadable sidecar means not granted.
  /// </summary>
  public static bool IsGranted(string cachedPath, string bbsKey) => ReadMeta(cachedPath)?.Grants?.Contains(bbsKey, StringComparer.OrdinalIgnoreCase) == true;
  public static string? ImportedName(string cachedPath) => ReadMeta(cachedPath)?.Name;

  // Create-or-extend an imported record for `cachedPath`; `name` is set only on
  // first creation, later imports of the same bytes only add their BBS grant.
  public static void RecordImport(string cachedPath, string name, string bbsKey, string bbsName)
  {
    try
    {
      var file = new FileInfo(cachedPath);
      if (!file.Exists) return;
      var meta = ReadMeta(cachedPath) ?? new CacheMeta();
      string now = FormatTime(DateTime.UtcNow);
      meta.Kind = "imported";
      meta.Size = file.Length;
      // Only the first import's name is kept. Later imports of the same bytes under another BBS
      // add a grant but keep the label.
      meta.Name ??= name;
      meta.Grants ??= [];
      // Grant keys are compared case-insensitively, so the same key in different case is not added
      // twice.
      if (!meta.Grants.Contains(bbsKey, StringComparer.OrdinalIgnoreCase)) meta.Grants.Add(bbsKey);
      if (string.IsNullOrWhiteSpace(meta.Bbs) && !string.IsNullOrWhiteSpace(bbsName)) meta.Bbs = bbsName.Trim();
      meta.FirstCached ??= now;
      meta.LastUsed = now;
      File.WriteAllText(MetaPath(cachedPath), JsonSerializer.Serialize(meta));
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }

  // Manual import: stream-hash `sourcePath` into the cache AS `<sha256>.bin`,
  // moved into place only when the hash is one of `expected`. Returns the hash
  // so the caller can report a mismatch instead of silently failing.
  public static async Task<(string? Sha256, bool Imported)> ImportFileAsync(string sourcePath,
    IReadOnlyCollection<string> expected)
  {
    // The temp file sits in the cache directory itself, so the move after verification stays
    // within one directory. Its `.tmp` extension keeps it out of CachedFiles while it is being
    // written.
    string temp = Path.Combine(CacheDir, $"import-{Guid.NewGuid():N}.tmp");
    try
    {
      Directory.CreateDirectory(CacheDir);
      string hash;
      await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
        1 << 20, true))
      {
        // Checked before any bytes are copied. The same Length is used for the size check and the
        // hash, so the 1 GiB cap (1L << 30 = 1,073,741,824 bytes) applies to the source as opened.
        if (source.Length > MaxImportBytes) return (null, false);
        await using var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
          1 << 20, true);
        // Stream-hash WHILE writing into the CACHE SUBDIR temp, then move when it
        // verifies: importing 64 MB asset records must never OOM
        using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 20];
        for (int n; (n = await source.ReadAsync(buffer)) > 0;)
        {
          sha.AppendData(buffer, 0, n);
          await target.WriteAsync(buffer.AsMemory(0, n));
        }
        hash = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
      }
      // A hash outside `expected` still returns the hash so the caller can report the mismatch;
      // the temp file is removed in finally.
      if (!expected.Contains(hash, StringComparer.OrdinalIgnoreCase)) return (hash, false);
      // Overwrite is allowed because the name is the content hash, so an existing file with that
      // name holds the same bytes. After a successful move the finally delete finds no temp file.
      File.Move(temp, CachedAssetPath(hash), true);
      return (hash, true);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      return (null, false);
    }
    finally
    {
      try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
  }

  public sealed record Module(string Id, int Version, string ExePath, int CapacityWidth, int CapacityHeight,
    bool Exclusive = false,
    // Built at launch: the runtime arguments (module, assets and store paths).
    Func<IReadOnlyList<string>>? PrepareArgs = null,
    // Set when loaded from the shared sha256-keyed cache, so the manager can
    // map sidecar provenance metadata back onto the active row.
    string? CachePath = null);

	  public static string Capabilities(bool enabled)
	  {
	    // When disabled the result is an empty string. When enabled but no runtime is found it is
	    // "wasm=0".
	    if (enabled)
	      return HostPath is null ? "wasm=0"
	        // gpu: advertised only when wgpu_native.dll ships next to the host.
	        : "wasm=1;audio=1;assets=1;send=1;store=1;tick=1;text=1;mouse=1;pad=1;import=1;bin=1;gz=1;paste=1;" +
	          "url=1;keep=1" + (GpuInstalled ? ";gpu=1;gpu2=1" : "");
	    return "";
	  }

	  public static bool GpuInstalled => HostPath is { } host
	    && File.Exists(Path.Combine(Path.GetDirectoryName(host)!, "wgpu_native.dll"));

	  /// <summary>
	  /// Empty entries are skipped, so an unset TERMINATOR_TRACE_HOST falls through to the bundled
	  /// path.
	  /// </summary>
	  private static string? FirstExisting(params string[] paths)
	    => paths.FirstOrDefault(p => p.Length > 0 && File.Exists(p));

  private static CacheMeta? ReadMeta(string cachedPath)
  {
    try
    {
      string meta = MetaPath(cachedPath);
      // A missing, unreadable or malformed sidecar reads as null, so callers treat the file as
      // having no record.
      return File.Exists(meta) ? JsonSerializer.Deserialize<CacheMeta>(File.ReadAllText(meta)) : null;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
  }

  private static void DeleteMeta(string cachedPath)
  {
    try { File.Delete(MetaPath(cachedPath)); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }

  public static Module? WasmModule(string id, string sha256, bool exclusive)
  {
    string? host = HostPath, path = CachedModulePath(sha256);
    // No module is returned unless both the runtime and the cached module exist. A failed refresh
    // or store-directory creation below does not block the launch.
    if (host is null || !File.Exists(path)) return null;
    // consumed (LRU refresh: LastWriteTime doubles as last-used)
    try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
    string store = StorePath(id);
    try { Directory.CreateDirectory(Path.GetDirectoryName(store)!); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
    return new Module(id, 2, host, 3840, 2400, exclusive, () => [
      "-module", path, "-assets", CacheDir, "-store", store], path);
  }
}
