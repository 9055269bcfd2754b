/// <summary>
/// Carries five settable values and has no logic of its own.
/// </summary>
class UpdatePolicy { public bool enabled { get; set; } public string version { get; set; } public string sha256 { get; set; } public int rolloutPercent { get; set; } public string expiresUtc { get; set; } }
