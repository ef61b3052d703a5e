/*
 * Fills an Extension first from the command line, then from the .edf file beside the DLL.
 * ParseCommandLine takes switches and exactly one path. ParseEDFFile needs that path to be set,
 * reads key=value lines into Entries, and requires a CLSID that parses as a GUID. Each failure
 * buffers messages through Output and returns false.
 */
namespace RegisterExtension {
    using System;
    using System.IO;

    public sealed class ParsingEngine {
        public bool ParseCommandLine(string[] args, Extension extension) {
            foreach (string arg in args) {
                if (arg == "/u") {
                    extension.IsRegistering = false;
                } else if (arg == "/s") {
                    extension.IsSilent = true;
                } else if (arg == "/v") {
                    extension.IsVerbose = true;
                } else if (arg == "/?" || extension.FullPathName != null) {
                    return ParsingEngine.Usage();
                } else {
                    // A relative path is resolved against the current directory.
                    extension.FullPathName = Path.GetFullPath(arg);
                    extension.FullFileName = Path.GetFileName(extension.FullPathName);
                }
            }

            // Usage is only shown when no path was given, as with "/u" alone.
            return extension.FullPathName != null || ParsingEngine.Usage();
        }

        public bool ParseEDFFile(Extension extension) {
            foreach (string line in File.ReadAllLines(Path.ChangeExtension(extension.FullPathName, "edf"))) {
                int index = line.IndexOf('=');

                // The line is split at its first '=', so "A=b=c" gives key "A" and value "b=c".
                // Lines without '=' are skipped, and a repeated key keeps its last value.
                if (index >= 0) {
                    extension.Entries[line.Substring(0, index)] = line.Substring(index + 1);
                }
            }

            string value;
            Guid clsid;

            // The lookup is case-sensitive, so only a key spelled exactly "CLSID" counts.
            if (!extension.Entries.TryGetValue("CLSID", out value) || !Guid.TryParse(value, out clsid)) {
                Output.Stream("E10002: The .edf file has no CLSID entry that is a valid GUID.");
                return false;
            }

            // The "B" format gives lowercase hex with hyphens inside braces.
            extension.CLSID = clsid.ToString("B");
            return true;
        }

        private static bool Usage() {
            Output.Stream("Usage: RegExtension [/u] [/s] [/v] path/Extension.dll");
            Output.Stream("  /u unregister, /s silent, /v verbose.");
            Output.Stream("  Extension.edf must be in the same folder.");
            return false;
        }
    }
}
