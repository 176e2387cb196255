/*
 * Launcher shortcut, valid only with a name and a target that is either a shell:AppsFolder entry
 * or a fully qualified .lnk path; IsValid is not serialized.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace Meldevio.Models;

public sealed record LauncherEntry(string Name, string Target)
{
    [JsonIgnore]
    public bool IsValid => !string.IsNullOrWhiteSpace(Name)
        && !string.IsNullOrWhiteSpace(Target)
        && (Target.StartsWith("shell:AppsFolder\\", StringComparison.OrdinalIgnoreCase)
            || Path.IsPathFullyQualified(Target) && Path.GetExtension(Target).Equals(".lnk", StringComparison.OrdinalIgnoreCase));
}
