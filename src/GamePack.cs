/*
 * Collect walks an export directory and keeps top-level files and files under data_* folders,
 * dropping temp and shell clutter, then sorts them ordinally by relative path. TrySplit first
 * gathers stems from runtimeconfig files inside data_* folders. It then sends each file to payload
 * or runtime through IsPayload. FilesSha256 hashes a file list into one lowercase hex string whose
 * value depends on list order, so it stays stable when given Collect's sorted output.
 */
namespace DravoNix.Launcher;

// The game ships as ONE zip artifact holding a whole exported Godot project:
// executable, .pck, engine runtime dlls, data_<project>/ managed assemblies.
// The files are split into:
//
//   Runtime — engine files shared between builds
//   Payload — this game's own .pck and managed assemblies
//   (            ..deps.json is per build too, so it rides with the payload.)
//
// A file set without a .pck is not split at all.
internal static class GamePack
{
	/// <summary>
	/// A stem is the file name with this suffix removed, so Foo.runtimeconfig.json gives Foo.
	/// </summary>
	private const string RuntimeConfigSuffix = ".runtimeconfig.json";

	// Every shipped file under the export root, with forward-slash paths relative to that root.
	public static List<PackFile> Collect(string sourceDir)
	{
		// Trimming and then re-adding one separator gives the same prefix whether or not sourceDir
		// ends with a slash, so the Substring below cuts exactly the root.
		var rootPrefix = Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
		var result = new List<PackFile>();
		// A missing directory yields an empty list rather than an exception.
		if (!Directory.Exists(sourceDir)) return result;
		foreach (var path in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
		{
			var name = Path.GetFileName(path);
			if (IsJunk(name)) continue;
			// Backslashes become '/' so that FirstSegment and the hash see the same path form on
			// every OS.
			var rel = Path.GetFullPath(path).Substring(rootPrefix.Length).Replace('\\', '/');
			if (!IsShippedRelative(rel)) continue;
			result.Add(new PackFile(path, rel));
		}
		// Ordinal order IS the fingerprint contract: the byte sequence hashed in
		// FilesSha256 must not depend on the filesystem's enumeration order.
		result.Sort((a, b) => string.CompareOrdinal(a.Relative, b.Relative));
		return result;
	}

	// Assigns runtime vs payload. Returns false when there is no .pck, or when either
	// side of the split would be empty.
	public static bool TrySplit(IReadOnlyList<PackFile> files, out List<PackFile> runtime, out List<PackFile> payload)
	{
		// Both lists are created first so the out parameters are set on every return; with no .pck
		// both stay empty.
		runtime = new List<PackFile>();
		payload = new List<PackFile>();
		var sawPck = false;
		var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var f in files)
		{
			if (f.Relative.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)) sawPck = true;
			var name = Path.GetFileName(f.Relative);
			// Stems come from the runtimeconfig files inside data_*/ folders.
			if (name.EndsWith(RuntimeConfigSuffix, StringComparison.OrdinalIgnoreCase)
			    && FirstSegment(f.Relative).StartsWith("data_", StringComparison.OrdinalIgnoreCase))
				stems.Add(name[..^RuntimeConfigSuffix.Length]);
		}
		if (!sawPck) return false;
		foreach (var f in files)
		{
			if (IsPayload(f.Relative, stems)) payload.Add(f);
			else runtime.Add(f);
		}
		// On a one-sided split the lists are still filled, yet false is returned.
		return payload.Count > 0 && runtime.Count > 0;
	}

	// The fingerprint hashes each relative path followed by the SHA-256 of the file's content.
	// Paths are part of the hashed image, so only relative names go in, never a full path.
	public static string FilesSha256(IReadOnlyList<PackFile> files, Action<long, long>? progress = null, CancellationToken ct = default)
	{
		// Sizes are summed before hashing so progress can report against a fixed total.
		long totalBytes = 0;
		foreach (var f in files) totalBytes += new FileInfo(f.Absolute).Length;
		long done = 0;
		var buffer = new byte[1 << 20];
		using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
		foreach (var f in files)
		{
			// Cancellation is checked only between files, so a large file is read to its end
			// before it is noticed.
			ct.ThrowIfCancellationRequested();
			hash.AppendData(System.Text.Encoding.UTF8.GetBytes(f.Relative.Replace('\\', '/') + "\n"));
			using var fileHash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
			using var stream = new FileStream(f.Absolute, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length, FileOptions.SequentialScan);
			while (true)
			{
				// A 2.5 MiB file takes three reads (1, 1 and 0.5 MiB), and a zero-length read ends
				// the loop.
				var n = stream.Read(buffer, 0, buffer.Length);
				if (n == 0) break;
				fileHash.AppendData(buffer.AsSpan(0, n));
				done += n;
				progress?.Invoke(done, totalBytes);
			}
			// Each file adds its path, '\n', its 32-byte digest and '\n' to the outer hash, so a
			// renamed file changes the result even when its bytes do not.
			hash.AppendData(fileHash.GetHashAndReset());
			hash.AppendData("\n"u8);
		}
		// This final call still reports when the list is empty, with both values 0.
		progress?.Invoke(totalBytes, totalBytes);
		// The result is 64 lowercase hex characters.
		return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
	}

	// OS/editor noise that turns up inside an export directory.
	private static bool IsJunk(string fileName)
	{
		if (fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
		if (fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) || fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}

	// Strict allowlist: only top-level files and data_*/ folders are shipped.
	private static bool IsShippedRelative(string rel)
	{
		var top = FirstSegment(rel.Replace('\\', '/'));
		// Files in any subfolder not starting with data_ are dropped.
		if (top.Length == 0) return true; // directly under the export root
		return top.StartsWith("data_", StringComparison.OrdinalIgnoreCase);
	}

	// Any .pck is payload. Inside data_*/ folders, the .dll, .pdb, .deps.json and
	// runtimeconfig files named after a stem are payload. Everything else is runtime.
	private static bool IsPayload(string rel, HashSet<string> stems)
	{
		var name = Path.GetFileName(rel);
		if (name.EndsWith(".pck", StringComparison.OrdinalIgnoreCase)) return true;
		if (!FirstSegment(rel).StartsWith("data_", StringComparison.OrdinalIgnoreCase)) return false;
		// With stem Foo, data_x/Foo.dll is payload while data_x/Bar.dll stays runtime.
		foreach (var stem in stems)
			if (name.Equals(stem + ".dll", StringComparison.OrdinalIgnoreCase)
			    || name.Equals(stem + ".pdb", StringComparison.OrdinalIgnoreCase)
			    || name.Equals(stem + ".deps.json", StringComparison.OrdinalIgnoreCase)
			    || name.Equals(stem + RuntimeConfigSuffix, StringComparison.OrdinalIgnoreCase))
				return true;
		return false;
	}

	private static string FirstSegment(string rel)
	{
		var i = rel.IndexOf('/');
		// A path without a slash returns an empty string, which callers treat as top level.
		return i < 0 ? "" : rel.Substring(0, i);
	}
}
