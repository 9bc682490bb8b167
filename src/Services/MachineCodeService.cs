/*
 * Derives a machine code by hashing the computer name, processor count and OS architecture with
 * SHA-256, computing it once per process and caching the result.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TheoryDesktop.Services
{
    /// <summary>本机机器码：由计算机名、处理器数与系统架构散列得出，格式 XXXX-XXXX-XXXX-XXXX</summary>
    public static class MachineCodeService
    {
        private static string _code;

        public static string GetMachineCode()
        {
            if (_code != null) return _code;
            string source = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + RuntimeInformation.OSArchitecture;
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(source));
            // Keeps the first 8 hash bytes as 16 uppercase hex characters, which are grouped below
            // into four blocks of four.
            string hex = BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
            _code = hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
            return _code;
        }
    }
}
