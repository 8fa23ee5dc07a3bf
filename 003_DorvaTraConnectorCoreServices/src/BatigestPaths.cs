/*
 * Builds paths into the Batigest Connect share for a company and locates that company's
 * StePref.Dat file. CompanyFolderName derives a folder name from the local database name,
 * CompanyFolder joins it to ShareRoot, and ResolveStePrefPath probes candidate paths in order and
 * returns the first that exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorvaTra.Connector.Core.Services
{
    public static class BatigestPaths
    {
        /// <summary>Partage Batigest Connect de ce poste, remplaçable via FY_BATIGEST_SHARE.</summary>
        public static string ShareRoot => Environment.GetEnvironmentVariable("FY_BATIGEST_SHARE") ?? @"\\127.0.0.1\batigestconnect";

        /// <summary>
        /// Drops the first two underscore-separated segments, so "a_b_c_d" gives "c_d"; with two or
        /// fewer segments only the last is kept, so "a_b" gives "b" and "abc" stays "abc".
        /// </summary>
        public static string CompanyFolderName(string localDbName)
        {
            var parts = localDbName.Split('_');
            return parts.Length > 2 ? string.Join("_", parts.Skip(2)) : parts.Last();
        }

        public static string CompanyFolder(string localDbName)
            => Path.Combine(ShareRoot, CompanyFolderName(localDbName));

        public static string? ResolveStePrefPath(string localDbName, string? declaredLogoPath = null)
        {
            var candidates = new List<string>();

            if (!string.IsNullOrWhiteSpace(declaredLogoPath))
            {
                var declared = declaredLogoPath.Trim();
                // A single leading backslash is widened to a UNC prefix, so "\srv\logo.bmp"
                // becomes "\\srv\logo.bmp".
                if (declared.StartsWith("\\", StringComparison.Ordinal) && !declared.StartsWith("\\\\", StringComparison.Ordinal))
                {
                    declared = "\\" + declared;
                }

                try
                {
                    // If GetDirectoryName throws, the catch below swallows it and only the company
                    // folder candidates remain.
                    var folder = Path.GetDirectoryName(declared);
                    if (!string.IsNullOrWhiteSpace(folder))
                    {
                        candidates.Add(Path.Combine(folder, "StePref.Dat"));
                        candidates.Add(Path.Combine(folder, "stepref.dat"));
                        candidates.Add(Path.Combine(folder, "STEPREF.DAT"));
                    }
                }
                catch
                {
                }
            }

            // The company folder is listed after the declared folder, so a file beside the
            // declared logo wins, and each folder is tried under three letter cases.
            var company = CompanyFolder(localDbName);
            candidates.Add(Path.Combine(company, "StePref.Dat"));
            candidates.Add(Path.Combine(company, "stepref.dat"));
            candidates.Add(Path.Combine(company, "STEPREF.DAT"));

            foreach (var c in candidates)
            {
                try
                {
                    // An access error counts as absent, and null is returned when no candidate
                    // exists.
                    if (File.Exists(c)) return c;
                }
                catch { }
            }

            return null;
        }
    }
}
