/*
 * Holds machine facts for a scan report. Machine, User and OS are filled from the current
 * environment when the object is created, and the nullable SecureBoot and DefenderRt can record an
 * unknown state.
 */
using System;

namespace SiegeChecker.Models;

public sealed class SystemSnapshot
{
    public DateTime BootTime { get; set; }
    public TimeSpan Uptime { get; set; }
    public int ProcessCount { get; set; }
    public bool IsAdmin { get; set; }
    public bool? SecureBoot { get; set; }
    public bool? DefenderRt { get; set; }
    public int ExclusionCount { get; set; }
    public int SuspiciousExclusions { get; set; }
    public string Machine { get; set; } = Environment.MachineName;
    public string User { get; set; } = Environment.UserName;
    public string OS { get; set; } = Environment.OSVersion.ToString();
    public string DefenderProduct { get; set; } = "unknown";
    public bool ExclusionsReadable { get; set; } = true;
}
