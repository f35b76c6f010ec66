/*
 * Builds one AppInfo record of product, version, build and runtime details from the executing
 * assembly and the runtime. It is built only once, through a Lazy, on the first read of Current.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using JalsaLio.Native.Services.Interfaces;

namespace JalsaLio.Native.Services;

internal sealed record AppInfo(
    string ProductName,
    string VersionText,
    string BuildText,
    string Publisher,
    string Website,
    string RuntimeText,
    string OperatingSystemText,
    string ArchitectureText);

internal sealed class AppInfoService : IAppInfoService
{
    private readonly Lazy<AppInfo> _current = new(BuildAppInfo);

    public AppInfo Current => _current.Value;

    private static AppInfo BuildAppInfo()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Falls back from the informational version to the assembly version and then to a fixed
        // text, so the value is never null.
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "Unknown version";

        // Text after the first '+' is build metadata: '1.4.0+abc123' gives version '1.4.0' and
        // build 'Build abc123'. Without a '+' the whole string is kept, and BuildText falls back
        // to the file-version attribute.
        var shortVersion = informationalVersion.Split('+', 2)[0];
        var buildText = BuildText(assembly, informationalVersion);

        return new AppInfo(
            "JalsaLio Desktop",
            $"JalsaLio Desktop {shortVersion}",
            buildText,
            "Dorladex Tech",
            "https://dorladex.example",
            $".NET {Environment.Version}",
            RuntimeInformation.OSDescription.Trim(),
            RuntimeInformation.ProcessArchitecture.ToString());
    }

    private static string BuildText(Assembly assembly, string informationalVersion)
    {
        var parts = informationalVersion.Split('+', 2);
        if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[1]))
        {
            return $"Build {parts[1]}";
        }

        // Reached when there is no '+' or nothing after it, as in '1.4.0+'.
        var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        if (!string.IsNullOrWhiteSpace(fileVersion))
        {
            return $"File version {fileVersion}";
        }

        return "Build information unavailable";
    }
}
