/*
 * Holds the marker table, keyword list and regexes, plus the single-symptom parsers that Analyze,
 * TryConnectRejection and DetectExitReason chain in their own orders. Each Try parser searches the
 * log text for one literal phrase or pattern. On a hit it fills an Analysis with a category key, a
 * fixed summary and a detail, taken from the log or fixed, and returns true. On a miss it sets the
 * result to null and returns false. ReadLogTail supplies that text, reading only the final 256 KB
 * of log.txt, and the parsers share no state beyond the static readonly tables.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace WelteVia.Services;

/// <summary>
/// Marker table, patterns and the individual log parsers for CrashLogAnalyzer: each parser maps a
/// marker or phrase to a paragraph plus the offending line.
/// </summary>
public static partial class CrashLogAnalyzer
{
	/// <summary>The faults AC reports only as a marker string in log.txt, never as a stack trace, with the category they map to.</summary>
	internal static readonly (string Marker, string Category)[] ExitMarkers =
	{
		("ACP_BLACKLISTED", "banned"),
		("Kicked and put on blacklist", "banned"),
		("You have been voted to be banned", "banned"),
		("You have been voted to be blacklisted", "banned"),
		("Checksum failed", "checksum-kick"),
		("You have been voted to be kicked", "vote-kicked"),
		("You have been kicked", "kicked"),
		("Kicked from the server", "kicked"),
		("Kicked from the race", "kicked"),
		("Kicked until the server restarts", "kicked"),
		("ACP_UNSUPPORTED_PROTOCOL", "unsupported-protocol"),
		("Server still booking", "server-booking"),
		("No response from the server", "server-timeout"),
		("TIMEDOUT WAITING FOR ACP_CAR_LIST_RESPONSE", "server-timeout"),
	};

	// Tokens worth flagging in the unknown-error fallback, case-insensitively.
	private static readonly string[] ErrorKeywords = { "ERROR", "FATAL", "EXCEPTION", "CRASH", "ASSERT", "FAILED", "failed" };

	// Access denied whitelist T2 — server ACL rejection with the tier baked in.
	private static readonly Regex WhitelistTierRx = new(@"not\s+in\s+T(\d+)\s+whitelist", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	// Missing car skin / data file INIReader fails to open — names the car that never loaded.
	// Case-sensitive (no IgnoreCase): AC emits the literal lowercase "cars". Matches both slash styles.
	private static readonly Regex MissingCarRx = new(@"ERROR: INIReader:\s+content[\\/]cars[\\/]([^\\/\s]+)[\\/]ui[\\/]ui_car\.json", RegexOptions.Compiled);
	// Generic "CRITICAL ERROR: <detail>" — catches engine-level asserts that aren't covered elsewhere.
	private static readonly Regex CriticalErrorRx = new(@"CRITICAL ERROR:\s*(.+)", RegexOptions.Compiled);

	/// <summary>
	/// The last tag occurrence is used, so when the patch logged several messages the most recent
	/// one becomes the detail.
	/// </summary>
	private static bool TryCspSays(string log, out Analysis? result)
	{
		const string tag = "[CSP SAYS] ";
		var at = log.LastIndexOf(tag, StringComparison.Ordinal);
		if (at == -1)
		{
			result = null;
			return false;
		}

		var start = at + tag.Length;
		// With no newline after the tag the slice runs to the end of the text; Trim also drops a
		// trailing '\r'. For example, "[CSP SAYS] Preset broken\r\nnext" yields "Preset broken".
		var end = log.IndexOf('\n', start);
		var message = (end == -1 ? log[start..] : log[start..end]).Trim();
		result = new Analysis
		{
			Category = "csp-error",
			Summary = "Custom Shaders Patch stopped the game because it ran into a problem. This is usually a " +
				"CSP-version / preset mismatch - reinstalling CSP from the File Integrity page often clears it.",
			Detail = message
		};
		return true;
	}

	private static bool TryNotWhitelisted(string log, out Analysis? result)
	{
		// Either signal counts as a rejection: the tier pattern supplies a tier number, while the
		// plain SteamID denial has none, so the summary and detail fall back to tier-less wording.
		var tier = WhitelistTierRx.Match(log);
		var denied = log.Contains("Access denied: SteamID", StringComparison.OrdinalIgnoreCase);
		if (!tier.Success && !denied)
		{
			result = null;
			return false;
		}

		// Only the first regex match is read; "not in T2 whitelist" gives the note " (tier 2)" and
		// the detail "Server rejected: SteamID not in T2 whitelist.".
		var tierNote = tier.Success ? $" (tier {tier.Groups[1].Value})" : "";
		result = new Analysis
		{
			Category = "not-whitelisted",
			Summary = $"You don't have access to this server{tierNote}. It's tier-restricted and your EvnoVia account " +
				"isn't on its whitelist. Check your subscription on evnovia.gg, or pick a public-tier server.",
			Detail = tier.Success
				? $"Server rejected: SteamID not in T{tier.Groups[1].Value} whitelist."
				: "Server rejected the connection: access denied."
		};
		return true;
	}

	private static bool TrySteamAuthFailed(string log, out Analysis? result)
	{
		// The search is ordinal and case-sensitive, so only the exact upper-case protocol token
		// matches; the password and slot checks below work the same way.
		if (!log.Contains("ACP_AUTH_FAILED", StringComparison.Ordinal))
		{
			result = null;
			return false;
		}

		result = new Analysis
		{
			Category = "steam-auth-failed",
			Summary = "Steam couldn't authenticate the launch. Make sure Steam is running and signed in to the account " +
				"that owns Assetto Corsa, then try joining again. Restarting Steam usually clears it if the launch itself looked fine.",
			Detail = "ACClient:: ACP_AUTH_FAILED"
		};
		return true;
	}

	private static bool TryWrongPassword(string log, out Analysis? result)
	{
		if (!log.Contains("ACP_WRONG_PASSWORD", StringComparison.Ordinal))
		{
			result = null;
			return false;
		}

		result = new Analysis
		{
			Category = "wrong-password",
			Summary = "The server rejected the password. Double-check what was entered and try again - passwords are case-sensitive.",
			Detail = "ACClient:: ACP_WRONG_PASSWORD"
		};
		return true;
	}

	private static bool TryServerFull(string log, out Analysis? result)
	{
		if (!log.Contains("ACP_NO_SLOTS_AVAILABLE", StringComparison.Ordinal))
		{
			result = null;
			return false;
		}

		result = new Analysis
		{
			Category = "server-full",
			Summary = "The server has no free slots right now. Try another shard, or wait a minute for someone to leave.",
			Detail = "ACP_NO_SLOTS_AVAILABLE"
		};
		return true;
	}

	private static bool TryGpuSwapChain(string log, out Analysis? result)
	{
		// Analyze checks this before the missing-car and error rules, so a log holding both this
		// line and a CRITICAL ERROR line is reported as a GPU failure.
		if (!log.Contains("swapChain->Present failed", StringComparison.Ordinal))
		{
			result = null;
			return false;
		}

		result = new Analysis
		{
			Category = "gpu-failed",
			Summary = "The graphics driver lost the rendering context. This usually means a GPU overclock crashed, " +
				"the driver hit an unstable state, or video memory ran out. Try lowering CSP / video settings and restarting your GPU driver.",
			Detail = "swapChain->Present failed"
		};
		return true;
	}

	private static bool TryMissingCar(string log, out Analysis? result)
	{
		var match = MissingCarRx.Match(log);
		if (!match.Success)
		{
			result = null;
			return false;
		}

		var carId = match.Groups[1].Value;
		result = new Analysis
		{
			Category = "missing-car",
			Summary = $"AC tried to load the car '{carId}' but its files are missing or damaged. Running File Integrity will (re)install it.",
			Detail = carId
		};
		return true;
	}

	private static bool TryHandshake(string log, out Analysis? result)
	{
		// The detail stays null because the marker names no reason; DetectExitReason reaches this
		// check only after the marker table finds nothing.
		if (!log.Contains("Handshake FAILED", StringComparison.Ordinal))
		{
			result = null;
			return false;
		}

		result = new Analysis
		{
			Category = "handshake-failed",
			Summary = "AC reached the server but the handshake was rejected. The server may be full, behind a password, " +
				"or your Steam auth ticket didn't validate. Try again in a minute or pick another shard.",
			Detail = null
		};
		return true;
	}

	private static bool TryCriticalError(string log, out Analysis? result)
	{
		// The .+ capture stops at a newline, so only the rest of the first CRITICAL ERROR line is
		// kept, and Trim removes any '\r' it picked up.
		var match = CriticalErrorRx.Match(log);
		if (!match.Success)
		{
			result = null;
			return false;
		}

		result = new Analysis
		{
			Category = "critical-error",
			Summary = "AC's engine reported a critical error and stopped. The detail line below is the exact reason it logged.",
			Detail = match.Groups[1].Value.Trim()
		};
		return true;
	}

	private static bool TryCrashStack(string log, out Analysis? result)
	{
		// The last occurrence is used so the latest crash in the log is the one reported.
		var at = log.LastIndexOf("CRASH in:", StringComparison.Ordinal);
		if (at == -1)
		{
			result = null;
			return false;
		}

		// The detail runs at most 240 characters from the marker and ends sooner at the first
		// blank line; e.g. a marker at 1000 in a 1100-character log gives end 1100, and a "\n\n"
		// at 1050 cuts it to 1050.
		var end = Math.Min(log.Length, at + 240);
		var blank = log.IndexOf("\n\n", at, StringComparison.Ordinal);
		if (blank != -1 && blank < end) end = blank;

		result = new Analysis
		{
			Category = "engine-crash",
			Summary = "AC's engine crashed in one of its own subsystems. The detail below shows where the engine was running when it went down.",
			Detail = log[at..end].Trim()
		};
		return true;
	}

	/// <summary>
	/// Reads at most the last 256 KB of AC's log.txt - the crash line lands near the end and big logs
	/// (CSP verbose, shader spam) make the whole file slow to scan. Null if absent or unreadable.
	/// </summary>
	internal static string? ReadLogTail()
	{
		try
		{
			// A missing file returns null here rather than throwing, so AnalyzeFromDisk reports no
			// analysis.
			var path = Path.Combine(AcPaths.GetDocumentsAcFolder(), "logs", "log.txt");
			if (!File.Exists(path)) return null;
			// FileShare.ReadWrite lets the file open even while another process still holds it for
			// writing.
			using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			// Seeking 256 KB back from the end can land partway through a line, so the first line
			// of the returned text may be cut off.
			if (fs.Length > MaxReadBytes) fs.Seek(-MaxReadBytes, SeekOrigin.End);
			using var reader = new StreamReader(fs);
			return reader.ReadToEnd();
		}
		catch (Exception ex)
		{
			// Any exception while locating, opening or reading the file is traced and turned into
			// null, the same outcome as an absent log.
			Trace.WriteLine($"[crash] log read failed: {ex.Message}");
			return null;
		}
	}
}
