namespace WelteVia.Services;

/// <summary>
/// Turns AC's log.txt into a short, human explanation when the game asserts with no server message.
/// Orchestration is here; the marker table, patterns and parsers live in CrashLogAnalyzerLogic.
/// </summary>
public static partial class CrashLogAnalyzer
{
	/// <summary>
	/// Upper bound on bytes read from the end of log.txt; larger files are read only from this many
	/// bytes before the end.
	/// </summary>
	private const long MaxReadBytes = 262144; // 256 KB

	/// <summary>Result of categorizing a log: a category key, a player-facing summary and an optional detail line.</summary>
	public sealed class Analysis
	{
		public string Category { get; init; } = "";
		public string Summary { get; init; } = "";
		public string? Detail { get; init; }
	}

	/// <summary>Reads the tail of log.txt and runs the categorizer; one call from the game-exit handler.</summary>
	public static Analysis? AnalyzeFromDisk()
	{
		var log = ReadLogTail();
		// A missing or unreadable log yields null rather than an "unknown" analysis, so callers
		// can tell "no log" apart from "nothing recognised".
		return log == null ? null : Analyze(log);
	}

	/// <summary>
	/// Categorizer: returns the first matching rule. Order is roughly by "most actionable" so the player
	/// sees the more precise answer when multiple symptoms appear in the same log. Plain rejections (whitelist,
	/// wrong password, server full, auth failed) are checked first so they don't get mistaken for a crash;
	/// CSP and GPU rules come before the catch-all errors. <see cref="BuildUnknown"/> is the fallback.
	/// </summary>
	public static Analysis Analyze(string logTail)
	{
		// First match wins, so moving a rule changes the answer whenever one log carries several
		// symptoms.
		if (TryRejectedConnect(logTail, out var rejected)) return rejected!;
		if (TryCspSays(logTail, out var csp)) return csp!;
		if (TryGpuSwapChain(logTail, out var gpu)) return gpu!;
		if (TryMissingCar(logTail, out var car)) return car!;
		if (TryHandshake(logTail, out var handshake)) return handshake!;
		if (TryCriticalError(logTail, out var crit)) return crit!;
		if (TryCrashStack(logTail, out var stk)) return stk!;
		return BuildUnknown(logTail);
	}

	private static bool TryRejectedConnect(string log, out Analysis? result)
	{
		// Short-circuit order decides which rejection is reported when more than one marker is
		// present; whitelist is checked before Steam auth, password and slots.
		return TryNotWhitelisted(log, out result)
			|| TrySteamAuthFailed(log, out result)
			|| TryWrongPassword(log, out result)
			|| TryServerFull(log, out result);
	}

	/// <summary>
	/// True when a non-zero exit log shows the server turned us away (not whitelisted, wrong password,
	/// server full, Steam auth, or a failed AC handshake). Used by MainWindow to decide whether to offer
	/// a "Join again" prompt - a user quitting manually or hitting the session-end screen returns false.
	/// </summary>
	public static bool TryConnectRejection(string log, out Analysis? result)
		=> TryRejectedConnect(log, out result) || TryHandshake(log, out result);

	/// <summary>
	/// One-word bucket for a non-zero AC exit, naming where connection or content failed. Reads the marker
	/// table plus the rejection/fault parsers only - null when the "session ended" log shows no such rejection.
	/// </summary>
	public static string? DetectExitReason(string log)
	{
		// Rejections and missing content take priority over the marker table, so a log that shows
		// both a kick marker and a password rejection reports the rejection.
		if (TryNotWhitelisted(log, out var pick) || TrySteamAuthFailed(log, out pick)
			|| TryWrongPassword(log, out pick) || TryServerFull(log, out pick)
			|| TryMissingCar(log, out pick))
			return pick!.Category;

		// Table order matters here too: the first entry found wins, so the ban markers are listed
		// ahead of the plainer kick phrases.
		foreach (var (marker, category) in ExitMarkers)
			if (log.Contains(marker, StringComparison.OrdinalIgnoreCase)) return category;

		// Handshake is checked last, so a specific marker or rejection in the same log takes
		// precedence over the generic handshake failure.
		return TryHandshake(log, out pick) ? pick!.Category : null;
	}

	private static Analysis? BuildUnknown(string log)
	{
		// Splits on '\n' and strips a trailing '\r' so CRLF and LF logs give the same lines;
		// whitespace-only lines are dropped.
		var lines = log.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();

		var errorLines = lines.Where(l => ErrorKeywords.Any(k => l.Contains(k, StringComparison.OrdinalIgnoreCase))).ToList();
		if (errorLines.Count > 0)
		{
			// Keeps the last six error lines, e.g. 10 matches -> skip 4, show lines 5-10.
			var slice = errorLines.Skip(Math.Max(0, errorLines.Count - 6));
			return new Analysis
			{
				Category = "unknown-error",
				Summary = "Assetto Corsa stopped without a signature we recognise, but it did log some errors " +
					"on the way out. The most recent ones are below - they're the most likely cause.",
				Detail = Clamp(string.Join("\n", slice))
			};
		}

		// With no error lines, shows the last twelve non-blank lines; an empty log gives a null
		// Detail rather than an empty string.
		var tail = lines.Skip(Math.Max(0, lines.Count - 12));
		return new Analysis
		{
			Category = "unknown",
			Summary = "Assetto Corsa closed without logging a recognised error. The final lines from its log " +
				"are below in case they point at the cause; if you simply quit from the menu, this can be ignored.",
			Detail = lines.Count == 0 ? null : Clamp(string.Join("\n", tail))
		};
	}

	/// <summary>
	/// Keeps the last 1500 characters, so the most recent lines survive; a 2000-character detail
	/// loses its first 500.
	/// </summary>
	private static string Clamp(string s) => s.Length > 1500 ? s[^ 1500..] : s;
}
