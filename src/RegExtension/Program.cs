/*
 * Parses command-line arguments into an Extension, checks that matching .edf and .dll files sit
 * beside the extension path, registers or unregisters the image, then writes its EDF keys. Main
 * wraps the work in a try block. MainImplementation subscribes an app-domain handler for unhandled
 * exceptions before anything else and reports through an out flag whether it got that far.
 * Messages are passed to Output.Stream and then written by a call to Output.WriteStream. Failures
 * either return E_Fail or exit the process with it, and success returns S_OK.
 */
namespace RegisterExtension {
    using System;
    using System.IO;
    using System.Security.Permissions;

    public sealed partial class Program {
        [STAThread]
        [EnvironmentPermission(SecurityAction.LinkDemand, Unrestricted = true)]
        public static int Main(string[] args) {
            // Stays false if MainImplementation throws before subscribing the handler, and that
            // decides whether the security message is streamed.
            bool handlerInstalled = false;

            try {
                return MainImplementation(args, out handlerInstalled);
            } catch (System.Security.SecurityException se) {
                if (handlerInstalled) {
                    Output.Stream(
                         "A security exception has occurred."
                        + "It appears that you do not the appropriate permissions to "
                        + "run this application."
                        + "The application must now exit."
                    );
                }

                // HandleUnhandled ends with Environment.Exit, so on this path the process exits
                // with E_Fail and the return below is not reached.
                Program.HandleUnhandled(null, new UnhandledExceptionEventArgs(se, true));
            } catch (Exception e) {
                Output.Stream(
                    "An unmanaged exception was encountered "
                  + "on the main thread."
                );
                Output.Stream(e.Message);
                Output.WriteStream(false);
            }
            return Program.E_Fail;
        }

        private static int MainImplementation(string[] args, out bool handlerInstalled) {
            // Subscribed before parsing, so unhandled exceptions that Main's catch blocks cannot
            // see are still reported and end the process with E_Fail.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Program.HandleUnhandled);

            handlerInstalled = true;

            Extension extension = new Extension();
            ParsingEngine parsingEngine = new ParsingEngine();

            if (parsingEngine.ParseCommandLine(args, extension)) {
                // Set only after parsing succeeds, so these are the values in force for
                // validation, registration and every WriteStream call below.
                extension.ExecutedFromGUI = false;
                extension.UseSurrogate = true;

                if (Program.ValidateImage(extension, parsingEngine) < 0) {
                    Output.Stream("FATAL ERROR:");
                    Output.Stream("Validation of the HYSYS extension " + extension.FullFileName + " failed.");
                    Output.WriteStream(extension.ExecutedFromGUI);
                    return Program.E_Fail;
                }

                if (extension.RegisterImage(true) < 0) {
                    Output.Stream("FATAL ERROR:");
                    Output.Stream((extension.IsRegistering ? "Registration" : "Unregistration") + " of the HYSYS extension " + extension.FullFileName + " failed.");
                    Output.WriteStream(extension.ExecutedFromGUI);
                    return Program.E_Fail;
                }

                // Reached only after validation and registration or unregistration have both
                // succeeded.
                extension.RegisterEDFKeys();

                // A silent run skips the final write on success, while the failure paths above
                // write whatever IsSilent says.
                if (extension.IsSilent == false) {
                    Output.WriteStream(extension.ExecutedFromGUI);
                }

                return Program.S_OK;
            } else {

                // A parse failure is written out before returning, whatever IsSilent says.
                Output.WriteStream(extension.ExecutedFromGUI);
                return Program.E_Fail;
            }
        }

        private static void HandleUnhandled(object sender, UnhandledExceptionEventArgs args) {
            // Falls back to the event args' own string when no exception object is attached.
            Output.Stream(args.ExceptionObject != null ? args.ExceptionObject.ToString() : args.ToString());
            Output.WriteStream(false);

            Environment.Exit(Program.E_Fail);
        }

        /// <summary>
        /// Returns S_OK only if the edf parses and both sibling files open for reading.
        /// Path.ChangeExtension derives their names, so a FullPathName of "C:\ext\foo.dll" checks
        /// "C:\ext\foo.edf" and "C:\ext\foo.dll".
        /// </summary>
        private static int ValidateImage(Extension extension, ParsingEngine parsingEngine) {
            int returnValue = Program.S_OK;

            try {
                //Attemp to open the edf
                string filename = Path.ChangeExtension(extension.FullPathName, "edf");
                // The edf stays open with read sharing while ParseEDFFile runs, though parsing is
                // given the extension, not this stream.
                using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    returnValue = parsingEngine.ParseEDFFile(extension) ? Program.S_OK : Program.E_Fail;

                    // A parse failure returns before the dll is checked.
                    if (returnValue < 0) {
                        return returnValue;
                    }

                    if (extension.IsVerbose) {
                        Output.Stream("Validated .edf extension file: " + filename);
                    }
                }
                //Attempt to open the dll
                filename = Path.ChangeExtension(extension.FullPathName, "dll");
                // Opened only to prove the dll exists and can be read, and nothing is read from
                // it.
                using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (extension.IsVerbose) {
                        Output.Stream("Validated .dll extension file: " + filename);

                        Output.Stream(string.Empty);
                    }
                }
            } catch (FileNotFoundException) {
                Output.Stream("E10001: Corresponding edf and dll extension files could not be found.");
                return Program.E_Fail;
            } catch {
                Output.Stream("E10003: Unhandled exception.");
                return Program.E_Fail;
            }

            return returnValue;
        }
    }
}
