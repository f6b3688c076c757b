/*
 * Reads Windows version facts from HKLM CurrentVersion registry values, falling back to
 * Environment.OSVersion when a value is missing or the read fails. The members are virtual so that
 * callers can substitute them.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace Velretra.Base.Utils
{
    public class WindowsVersionChecker
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public virtual bool IsWin10OrLater() => (ReadCurrentVersion("CurrentMajorVersionNumber") as int? ?? Environment.OSVersion.Version.Major) >= 10;

        /// <summary>
        /// Windows 10 のリリースID（1511, 1607 など）
        /// </summary>
        public virtual int GetBuildNumber() => int.TryParse(ReadCurrentVersion("ReleaseId") as string, out var releaseId) ? releaseId : 0;

        /// <summary>
        /// Windows 8.1 and 10 both report CurrentVersion "6.3", so 8.1 also requires not being 10
        /// or later.
        /// </summary>
        public virtual bool IsWin81() => !IsWin10OrLater() && GetVersion() == "6.3";

        public virtual bool IsWin8() => GetVersion() == "6.2";

        public virtual bool IsWin7() => GetVersion() == "6.1";

        /// <summary>
        /// Keeps only the digits, so "Service Pack 1" gives 1 and an empty string gives 0.
        /// </summary>
        public virtual int GetServicePackVersion() => int.TryParse(new string(Environment.OSVersion.ServicePack.Where(char.IsDigit).ToArray()), out var servicePack) ? servicePack : 0;

        /// <summary>
        /// Checks whether EditionID ends in "N", for example "ProfessionalN".
        /// </summary>
        public virtual bool IsNEdition() => (ReadCurrentVersion("EditionID") as string ?? "").EndsWith("N");

        private string GetVersion() => ReadCurrentVersion("CurrentVersion") as string ?? $"{Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}";

        private object ReadCurrentVersion(string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
                {
                    // A missing key gives null, as does any exception above.
                    return key?.GetValue(name);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
