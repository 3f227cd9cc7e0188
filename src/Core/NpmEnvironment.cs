using System;
using System.Diagnostics;
using System.IO;

namespace MiroRo.Core
{
	/// <summary>
	/// Finds <c>npm</c> via a login-shell PATH: macOS/Linux
	/// apps often start without Homebrew, nvm, or fnm on PATH.
	/// </summary>
	public static class NpmEnvironment
	{
		public static string DefaultRepoPath()
		{
			string home  = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			// For example, on macOS this gives "~/Development/projects/MiriRo/pt-theater".
			return Path.Combine(home, "Development", "projects", "MiriRo", "pt-theater");
		}

		/// <summary>
		/// Currently always returns null.
		/// </summary>
		public static string GetUserShellPath()
		{
			try { return null; } catch { return null; }
		}

		/// <summary>
		/// Locate npm executable. Asks a login shell first; if that fails, tries
		/// common install locations, and returns null when none exists.
		/// </summary>
		public static string FindNpm()
		{
			// A login zsh reads the user's profile, so PATH entries added there, such as those for
			// Homebrew or nvm, are visible. Any failure, including zsh being absent, falls through
			// to the fixed guesses.
			try
			{
				var psi = new ProcessStartInfo
				{
					FileName = "/bin/zsh",
					Arguments = "-l -c \"command -v npm\"",
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					CreateNoWindow = true
				};
				using (var p = Process.Start(psi))
				{
					string line = p.StandardOutput.ReadToEnd().Trim();
					// Output is read to the end before waiting, so a full output pipe cannot block
					// the child. Standard error is redirected but never read.
					p.WaitForExit();
					// The path is only accepted if the file exists, which rules out aliases or
					// shell functions that `command -v` may print.
					if (!string.IsNullOrEmpty(line) && File.Exists(line))
						return line;
				}
			}
			catch
			{
			}

			string[] guesses = {
				"/opt/homebrew/bin/npm",
				"/usr/local/bin/npm",
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nvm/versions/node/current/bin/npm")
			};
			// The guesses are tried in order, so the Apple Silicon Homebrew path wins over
			// /usr/local.
			foreach (var g in guesses)
			{
				if (File.Exists(g))
					return g;
			}
			return null;
		}
	}
}
