/*
 * Keeps coordinate offsets found by auto-detection in a JSON file under local application data,
 * one entry per client executable key, and returns them only after they read believable
 * coordinates from the running process. TryGetValidCached and Store both load the file into a
 * shared dictionary on first use, ask the helper process for the executable key and module base,
 * and work with the root as an offset from that base. An entry that reads coordinates failing
 * IsSane is removed and the file rewritten, while other failures just return false and keep the
 * entry. The public methods log exceptions instead of throwing them.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using Serilog;

namespace NpcGenDataEditor;

/// <summary>
/// Caches the auto-detected CoordinateOffsets result (rootRva + deref offsets +
/// pointer base offsets + pointer size + confidence) to a local file keyed by
/// the client executable key. On a cache hit, the editor skips the full
/// auto-detect and uses the cached values directly.
///
/// Cached offsets are always re-validated with a quick synchronous sanity-check
/// (pos sane + dir normalized) before they are returned. If the check fails
/// (e.g. the game client updated), the entry is removed and a fresh
/// auto-detect is required.
/// </summary>
public static class OffsetsCacheManager
{
    private static readonly string CacheFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NpcGenEditor",
        "CoordinateOffsets_cache.json");

    /// <summary>
    /// Null until EnsureCacheLoaded runs; after that it always holds a dictionary, shared by every
    /// method here.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, CachedOffsetsDto>? _cache;

    public static bool TryGetValidCached(
        Process process,
        string helperExePath,
        out CoordinateOffsets offs,
        out long rootRva,
        out int pointerSize,
        out double confidence)
    {
        // Outputs are zeroed first so every false return leaves them at their defaults.
        offs = default;
        rootRva = 0;
        pointerSize = 0;
        confidence = 0;

        try
        {
            // An exited process or a missing helper executable means no read can be checked, so
            // the cache is not consulted.
            if (process == null || process.HasExited) return false;
            if (string.IsNullOrWhiteSpace(helperExePath) || !File.Exists(helperExePath)) return false;

            EnsureCacheLoaded();
            var cache = _cache;
            if (cache == null) return false;

            string exeKey = ComputeExeKey(process);
            if (string.IsNullOrEmpty(exeKey)) return false;

            // An unknown key is a miss; the caller then has to run the full detection.
            if (!cache.TryGetValue(exeKey, out var cached) || cached == null) return false;

            if (!TryGetModuleBase(process, out ulong moduleBase)) return false;
            // Entries with a non-positive RVA or a pointer size other than 4 or 8 are rejected but
            // stay in the file.
            if (cached.RootRva <= 0 || (cached.PointerSize != 4 && cached.PointerSize != 8)) return false;

            // checked turns an overflowing sum into an exception, which the outer catch returns as
            // false; e.g. module base 0x400000 plus RVA 0x1000 gives root 0x401000.
            ulong rootAddress = checked(moduleBase + (ulong)cached.RootRva);
            var candidateOffs = BuildOffsets(
                rootAddress,
                cached.Offset1,
                cached.Offset2,
                cached.PosBase,
                cached.DirBase);

            // A failed helper read (10000 passed as the last argument) returns false and keeps the
            // entry; only a successful read with bad values removes it.
            if (!AutoCoordinateReader.TryReadViaHelper(
                    process,
                    helperExePath,
                    candidateOffs,
                    out var coords,
                    10000))
            {
                return false;
            }

            if (!IsSane(coords))
            {
                Invalidate(exeKey, "sanity check failed for cached CoordinateOffsets");
                return false;
            }

            offs = candidateOffs;
            rootRva = cached.RootRva;
            pointerSize = cached.PointerSize;
            confidence = cached.Confidence;
            Log.Debug("Offsets cache hit for {ExeKey}", exeKey);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error reading CoordinateOffsets cache");
            return false;
        }
    }

    public static void Store(Process process, AutoOffsetsResolver.AutoOffsetsResult result)
    {
        try
        {
            if (process == null || process.HasExited) return;
            EnsureCacheLoaded();
            var cache = _cache;
            if (cache == null) return;

            string exeKey = ComputeExeKey(process);
            if (string.IsNullOrEmpty(exeKey)) return;
            // A usable chain needs the root plus two dereference offsets; shorter chains are not
            // cached.
            if (result.Offsets.baseChain == null || result.Offsets.baseChain.Length < 3) return;

            long rootAddr = result.Offsets.baseChain[0];
            if (!TryGetModuleBase(process, out ulong moduleBase)) return;
            long rootRvaVal = result.RootRva;
            // When the result carries no RVA it is derived from the absolute root, e.g. root
            // 0x401000 minus module base 0x400000 gives 0x1000.
            if (rootRvaVal == 0) rootRvaVal = rootAddr - (long)moduleBase;

            int o1 = (int)result.Offsets.baseChain[1];
            int o2 = (int)result.Offsets.baseChain[2];
            // Only the X offsets are stored; BuildOffsets recreates Y and Z from them.
            int posB = result.Offsets.posX;
            int dirB = result.Offsets.dirX;

            // Replaces any earlier entry for the same executable key, then the whole file is
            // rewritten.
            cache[exeKey] = new CachedOffsetsDto
            {
                ExeKey = exeKey,
                PointerSize = result.PointerSize,
                RootRva = rootRvaVal,
                RootAddress = rootAddr,
                Offset1 = o1,
                Offset2 = o2,
                PosBase = posB,
                DirBase = dirB,
                Confidence = result.Confidence,
                DiscoveredAtUtc = DateTime.UtcNow
            };
            SaveCache();
            Log.Debug("Cached auto-detected CoordinateOffsets for {ExeKey}", exeKey);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error storing CoordinateOffsets in cache");
        }
    }

    private static CoordinateOffsets BuildOffsets(
        ulong rootAddress,
        int off1,
        int off2,
        int posBase,
        int dirBase)
    {
        // The three components are taken as 4 bytes apart: posBase 0x30 gives posX 0x30, posY
        // 0x34, posZ 0x38, and the same for dirBase.
        return new CoordinateOffsets
        {
            baseChain = new long[] { (long)rootAddress, (long)off1, (long)off2 },
            posX = posBase,
            posY = posBase + 4,
            posZ = posBase + 8,
            dirX = dirBase,
            dirY = dirBase + 4,
            dirZ = dirBase + 8
        };
    }

    private static bool TryGetModuleBase(Process process, out ulong moduleBase)
    {
        moduleBase = 0;
        try
        {
            string helperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HelperProcess.exe");
            // Blocks on the async helper query; a module base of zero is treated as failure.
            moduleBase = GameCoordinateReader.GetInfoAsync(helperPath, GameClientIdentity.FromProcess(process), CancellationToken.None).GetAwaiter().GetResult().ModuleBase;
            return moduleBase != 0;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not query coordinate client metadata");
            return false;
        }
    }

    internal static bool IsSane(AutoCoordinateReader.Coordinates coords)
    {
        if (!AreFinite(coords.X, coords.Y, coords.Z, coords.DirX, coords.DirY, coords.DirZ)) return false;
        // A position beyond 1,000,000 in either direction on any axis fails the check.
        if (Math.Abs(coords.X) > 1_000_000 || Math.Abs(coords.Y) > 1_000_000 || Math.Abs(coords.Z) > 1_000_000) return false;
        // The direction must be close to unit length, squared in double: (0.6, 0, 0.8) has
        // magnitude 1.0 and passes, (0.3, 0, 0.3) gives about 0.42 and fails.
        double dirMag = Math.Sqrt((double)coords.DirX * coords.DirX + (double)coords.DirY * coords.DirY + (double)coords.DirZ * coords.DirZ);
        return dirMag >= 0.5 && dirMag <= 1.5;
    }

    private static bool AreFinite(params float[] values)
    {
        foreach (var v in values)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return false;
        }
        return true;
    }

    private static void Invalidate(string exeKey, string reason)
    {
        try
        {
            EnsureCacheLoaded();
            // The file is rewritten only when an entry was actually removed.
            if (_cache?.Remove(exeKey) == true)
            {
                SaveCache();
                Log.Debug("Invalidated CoordinateOffsets cache for {ExeKey}: {Reason}", exeKey, reason);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Uses the same helper query as TryGetModuleBase; an empty string means failure and makes both
    /// public methods stop.
    /// </summary>
    private static string ComputeExeKey(Process process)
    {
        try
        {
            string helperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HelperProcess.exe");
            var task = GameCoordinateReader.GetInfoAsync(helperPath, GameClientIdentity.FromProcess(process), CancellationToken.None);
            var client = task.GetAwaiter().GetResult();
            return client.ExecutableKey;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not identify coordinate client executable");
            return string.Empty;
        }
    }

    private static void EnsureCacheLoaded()
    {
        // Loads at most once per process; after a missing or unreadable file the empty dictionary
        // stays and the file is not read again.
        if (_cache != null) return;
        _cache = new System.Collections.Generic.Dictionary<string, CachedOffsetsDto>(StringComparer.Ordinal);

        try
        {
            if (!File.Exists(CacheFilePath)) return;
            string json = File.ReadAllText(CacheFilePath);
            var loaded = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, CachedOffsetsDto>>(json);
            if (loaded != null)
            {
                // Copied so key lookups use the ordinal comparer whatever dictionary the
                // deserializer built.
                _cache = new System.Collections.Generic.Dictionary<string, CachedOffsetsDto>(loaded, StringComparer.Ordinal);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load CoordinateOffsets cache; starting fresh");
            // A corrupt file is replaced by an empty cache, and the next save overwrites it.
            _cache = new System.Collections.Generic.Dictionary<string, CachedOffsetsDto>(StringComparer.Ordinal);
        }
    }

    private static void SaveCache()
    {
        try
        {
            string? dir = Path.GetDirectoryName(CacheFilePath);
            // Creates the folder on first save, since it may not exist yet.
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

            var options = new JsonSerializerOptions { WriteIndented = true };
            // The whole dictionary is written each time, so the file always mirrors memory.
            string json = JsonSerializer.Serialize(_cache ?? new System.Collections.Generic.Dictionary<string, CachedOffsetsDto>(StringComparer.Ordinal), options);
            File.WriteAllText(CacheFilePath, json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save CoordinateOffsets cache");
        }
    }

    /// <summary>
    /// One cache entry as stored in JSON; RootAddress and DiscoveredAtUtc are written by Store but
    /// not read by TryGetValidCached.
    /// </summary>
    public sealed class CachedOffsetsDto
    {
        public string ExeKey { get; set; } = string.Empty;
        public int PointerSize { get; set; }
        public long RootRva { get; set; }
        public long RootAddress { get; set; }
        public int Offset1 { get; set; }
        public int Offset2 { get; set; }
        public int PosBase { get; set; }
        public int DirBase { get; set; }
        public double Confidence { get; set; }
        public DateTime DiscoveredAtUtc { get; set; }
    }
}
