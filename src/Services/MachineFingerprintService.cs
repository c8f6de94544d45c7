using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Management;

namespace ProjectFlow.Agent.Services;

/// <summary>
/// Gera uma impressão estável da máquina (MachineGuid + identificadores de hardware:
/// BaseBoard SerialNumber, ComputerSystemProduct UUID e BIOS serial), hasheada em SHA-256.
///
/// NÃO MUDE A ORDEM DOS CAMPOS NEM DOS SEPARADORES: o resultado do hash mudaria.
/// </summary>
public static class MachineFingerprintService
{
    public static string Compute()
    {
        // Any value that cannot be read becomes empty, so the hash still computes but changes if
        // that source later becomes readable.
        string[] parts = [GetMachineGuid(), GetWmiValue("Win32_BaseBoard", "SerialNumber"), GetWmiValue("Win32_ComputerSystemProduct", "UUID"), GetWmiValue("Win32_BIOS", "SerialNumber")];

        // Fields joined with '|', e.g. "guid|serial|uuid|bios"; an empty field leaves adjacent
        // separators.
        var canonical = string.Join('|', parts);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(hash);
    }

    private static string GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string GetWmiValue(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT {property} FROM {wmiClass}");

            // Only the first row with a non-blank value is used; a machine reporting several rows
            // yields that first one.
            using var rows = searcher.Get();
            foreach (ManagementBaseObject row in rows)
            {
                using (row)
                {
                    var value = row[property]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
        }
        catch
        {
            // WMI indisponível ou bloqueado — campo fica vazio no hash.
        }
        return string.Empty;
    }
}
