using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RenviNex.Services.Licensing;

/// <summary>
/// Génère un identifiant matériel déterministe, hash opaque (SHA-256).
/// Compose SN carte mère + UUID système + SN disque système + MachineGuid, normalise en MAJUSCULES,
/// concatène en chaîne canonique, hash SHA-256, préfixe "sha256:".
/// Tous les composants null/vides se rabattent sur "UNKNOWN" pour rester déterministe
/// sur un même poste. Aucun composant n'est stocké en clair dans la sortie.
/// </summary>
public sealed class HardwareIdProvider : IHardwareIdProvider
{
    private const string Separator = "|";
    private const string Unknown = "UNKNOWN";

    public string Compute()
    {
        // Ordre fixe, déterministe.
        var parts = new[]
        {
            Normalize(QueryWmiScalar("Win32_BaseBoard", "SerialNumber")),
            Normalize(QueryWmiScalar("Win32_ComputerSystemProduct", "UUID")),
            Normalize(GetSystemDiskSerial()),
            Normalize(ReadMachineGuid())
        };

        // Example: "SN1|UUID2|UNKNOWN|GUID4" is hashed, giving "sha256:" followed by 64 lowercase
        // hex characters.
        var canonical = string.Join(Separator, parts);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        var hex = Convert.ToHexString(hash).ToLowerInvariant();
        return $"sha256:{hex}";
    }

    private static string Normalize(string? value)
    {
        // Blank input becomes UNKNOWN, so one failed query still yields a stable value instead of
        // an exception.
        if (string.IsNullOrWhiteSpace(value)) return Unknown;
        // Upper-casing makes readings that differ only in letter case hash the same.
        return value!.Trim().ToUpperInvariant();
    }

    private static string? QueryWmiScalar(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            // The first non-blank instance wins; WMI does not guarantee enumeration order when
            // several instances exist.
            foreach (ManagementBaseObject mo in searcher.Get())
            {
                var v = mo[property]?.ToString();
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
        }
        catch
        {
            // Rabattement UNKNOWN par l'appelant.
        }
        return null;
    }

    private static string? GetSystemDiskSerial()
    {
        try
        {
            // Falls back to "C:" when SystemDrive is unset.
            var systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
            // Disque physique du volume Windows.
            var logicalDisk = $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{systemDrive}'}} "
                            + "WHERE AssocClass=Win32_LogicalDiskToPartition";
            using var partitionSearcher = new ManagementObjectSearcher(logicalDisk);
            // Walks logical disk, then partition, then physical drive; the first non-blank drive
            // serial is returned.
            foreach (ManagementBaseObject partition in partitionSearcher.Get())
            {
                var driveQuery = $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} "
                               + "WHERE AssocClass=Win32_DiskDriveToDiskPartition";
                using var driveSearcher = new ManagementObjectSearcher(driveQuery);
                foreach (ManagementBaseObject drive in driveSearcher.Get())
                {
                    var sn = drive["SerialNumber"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(sn)) return sn;
                }
            }
        }
        catch
        {
            // Rabattement UNKNOWN par l'appelant.
        }
        return null;
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The Registry view follows process bitness; a 32-bit process may be redirected and
            // miss this value.
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            // Any registry access failure is treated as absent and becomes UNKNOWN.
            return null;
        }
    }
}
