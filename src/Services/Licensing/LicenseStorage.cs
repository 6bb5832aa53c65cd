using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenviNex.Models.Licensing;

namespace RenviNex.Services.Licensing;

/// <summary>What is kept of the licence between runs.</summary>
public sealed class StoredLicense
{
    public string Token { get; set; } = "";
    public string Jti { get; set; } = "";
    public string? MachineId { get; set; }
    public string? HwidHash { get; set; }
    public DateTimeOffset? LastCheckAt { get; set; }
    public LicenseStatus LastCheckStatus { get; set; }
    public DateTimeOffset? LastServerTime { get; set; }
    public double OfflineUsedMinutes { get; set; }
    public int SignaturesSinceLastCheck { get; set; }
}

/// <summary>
/// license.json in the RenviNex app-data folder: the stored licence and a SHA-256 digest of it, so
/// that a file edited by hand is seen as tampered.
/// </summary>
public sealed class LicenseStorage : ILicenseStorage
{
    private readonly string _path = Path.Combine(SettingsService.DefaultAppDataDir, "license.json");

    /// <summary>The licence is kept as JSON text, so its digest does not depend on how the file is re-encoded.</summary>
    private sealed record Envelope(string Data, string Digest);

    public StoredLicense? Load()
        => ReadEnvelope() is { } envelope ? JsonSerializer.Deserialize<StoredLicense>(envelope.Data) : null;

    public void Save(StoredLicense data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.Serialize(data);
        File.WriteAllText(_path, JsonSerializer.Serialize(new Envelope(json, Digest(json))));
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }

    public bool IsTampered()
    {
        try
        {
            var envelope = ReadEnvelope();
            return envelope is not null && envelope.Digest != Digest(envelope.Data);
        }
        catch (JsonException)
        {
            return true;
        }
    }

    public string? LoadTokenOnly()
    {
        try
        {
            return ReadEnvelope() is { } envelope
                ? JsonDocument.Parse(envelope.Data).RootElement.GetProperty(nameof(StoredLicense.Token)).GetString()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    private Envelope? ReadEnvelope()
        => File.Exists(_path) ? JsonSerializer.Deserialize<Envelope>(File.ReadAllText(_path)) : null;

    private static string Digest(string data)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(data)));
}

/// <summary>Tells a lost local network from an unreachable server after a failed call.</summary>
public sealed class NetworkProbe : INetworkProbe
{
    public static NetworkProbe Instance { get; } = new();

    public OfflineCause Diagnose()
    {
        try
        {
            bool anyUp = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return anyUp ? OfflineCause.Server : OfflineCause.Local;
        }
        catch
        {
            return OfflineCause.Unknown;
        }
    }
}

public static class MachineHostname
{
    /// <summary>The machine's network name, or null when it cannot be read.</summary>
    public static string? Current
    {
        get
        {
            try { return Environment.MachineName; }
            catch (InvalidOperationException) { return null; }
        }
    }
}
