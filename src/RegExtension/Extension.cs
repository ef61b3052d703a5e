/*
 * Holds the settings for one extension and writes or removes its registry keys, either under the
 * machine-wide classes root or under the current user's Software\Classes. RegisterImage must run
 * first because it sets the root key that RegisterEDFKeys writes into. When unregistering,
 * RegisterImage deletes the CLSID and AppID subtrees and returns, and RegisterEDFKeys then only
 * reports the result. Messages are buffered through Output rather than printed.
 */
namespace RegisterExtension {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.Win32;

    public sealed class Extension {
        /// <summary>
        /// Null until RegisterImage sets it; RegisterEDFKeys needs it when registering.
        /// </summary>
        private RegistryKey root;

        public string FullPathName { get; set; }

        public string FullFileName { get; set; }

        /// <summary>
        /// Defaults to registering; ParseCommandLine sets it to false on /u.
        /// </summary>
        public bool IsRegistering { get; set; } = true;

        public bool IsSilent { get; set; }

        public bool IsVerbose { get; set; }

        public bool ExecutedFromGUI { get; set; }

        public bool UseSurrogate { get; set; }

        /// <summary>
        /// Stored in braced GUID form by ParseEDFFile and used verbatim in subkey names.
        /// </summary>
        public string CLSID { get; set; }

        /// <summary>
        /// Every key=value line of the .edf file, including CLSID itself; all are copied under the
        /// HYSYS subkey.
        /// </summary>
        public Dictionary<string, string> Entries { get; } = new Dictionary<string, string>();

        public int RegisterImage(bool allUsers) {
            try {
                // A per-user Software\Classes key is created if it does not exist yet.
                this.root = allUsers ? Registry.ClassesRoot : Registry.CurrentUser.CreateSubKey(@"Software\Classes");

                if (!this.IsRegistering) {
                    // Passing false means a missing subtree raises no error, so unregistering
                    // something never registered still returns S_OK.
                    this.root.DeleteSubKeyTree(@"CLSID\" + this.CLSID, false);
                    this.root.DeleteSubKeyTree(@"AppID\" + this.CLSID, false);
                    return Program.S_OK;
                }

                using (RegistryKey key = this.root.CreateSubKey(@"CLSID\" + this.CLSID + @"\InprocServer32")) {
                    // The empty name sets the key's default value to the DLL's full path.
                    key.SetValue(string.Empty, this.FullPathName);
                    key.SetValue("ThreadingModel", "Apartment");
                }

                // Links the CLSID to an AppID with the same GUID, whose empty DllSurrogate value
                // is written there.
                if (this.UseSurrogate) {
                    using (RegistryKey key = this.root.CreateSubKey(@"CLSID\" + this.CLSID)) {
                        key.SetValue("AppID", this.CLSID);
                    }

                    using (RegistryKey key = this.root.CreateSubKey(@"AppID\" + this.CLSID)) {
                        key.SetValue("DllSurrogate", string.Empty);
                    }
                }
            } catch (Exception e) {
                // Buffered only; it appears once the caller runs Output.WriteStream.
                Output.Stream(e.Message);
                return Program.E_Fail;
            }

            return Program.S_OK;
        }

        public void RegisterEDFKeys() {
            if (this.IsRegistering) {
                using (RegistryKey key = this.root.CreateSubKey(@"CLSID\" + this.CLSID + @"\HYSYS")) {
                    // For example, C:\x\Ext.dll gives C:\x\Ext.edf.
                    key.SetValue("EDF", Path.ChangeExtension(this.FullPathName, "edf"));

                    // Written after EDF, so an .edf entry named EDF replaces the value just set.
                    foreach (KeyValuePair<string, string> entry in this.Entries) {
                        key.SetValue(entry.Key, entry.Value);
                    }
                }
            }

            Output.Stream("The HYSYS extension " + this.FullFileName + " was " + (this.IsRegistering ? "registered." : "unregistered."));
        }
    }
}
