using System.Diagnostics.CodeAnalysis;
using System.IO;
using TERMinator.Windows.Models;

namespace TERMinator.Windows.Services;

/// <summary>Cross-process exclusive lock + atomic write + stamp for shared AppData files (phonebook/settings); re-entrant within a process.</summary>
public static class AppDataLock {
	/// <summary>Gives up after 5 s and returns a non-acquired no-op so a wedged operation can't freeze the caller.</summary>
	public static IDisposable Acquire() {
		// On timeout the returned releaser's Dispose does nothing, and the caller carries on
		// without holding the lock.
		if (!Monitor.TryEnter(s_gate, 5000)) return new Releaser(false);
		// Monitor is re-entrant, so nested calls on the same thread only count depth, and just the
		// outermost one opens the lock file.
		if (++s_depth == 1) {
			DateTime deadline = DateTime.UtcNow.AddSeconds(5);
			while (true) {
				// FileShare.None makes the open fail in any other process until this handle is
				// closed.
				try { s_file = new FileStream(s_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); break; }
				catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(15); } // another process holds it — retry
				catch { break; } // lock file unavailable → in-process lock only
			}
		}
		return new Releaser(true);
	}
	private sealed class Releaser : IDisposable { private bool _held; public Releaser(bool held) => _held = held;
		/// <summary>
		/// The file is closed only when the outermost holder releases, and each held releaser exits
		/// the monitor exactly once.
		/// </summary>
		public void Dispose() { if (!_held) return; _held = false; if (--s_depth == 0) { s_file?.Dispose(); s_file = null; } Monitor.Exit(s_gate); } }

	/// <summary>Tmp-then-rename write so a reader never sees a torn/half file.</summary>
	public static void WriteAtomic(string path, string text) {
		string? dir = Path.GetDirectoryName(path);
		if (dir != null) Directory.CreateDirectory(dir);
		// The temp file sits beside the target, so the rename happens within one directory.
		string tmp = path + ".tmp";
		File.WriteAllText(tmp, text);
		File.Move(tmp, path, overwrite: true);
	}
	/// <summary>Last-write stamp (MinValue when missing/unreadable).</summary>
	public static DateTime Stamp(string path) { try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; } catch { return DateTime.MinValue; } }

	private static readonly object s_gate = new object();
	private static readonly string s_lockPath = Path.Combine(AppSettings.GetAppDataDir(), "appdata.lock");
	private static FileStream? s_file;
	private static int s_depth;
}
