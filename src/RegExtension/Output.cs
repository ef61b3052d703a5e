/*
 * Buffers messages in a static list so that they can be printed together later: Stream appends,
 * and WriteStream prints each line in order, then empties the buffer.
 */
namespace RegisterExtension {
    using System;
    using System.Collections.Generic;

    public static class Output {
        private static readonly List<string> Lines = new List<string>();

        public static void Stream(string line) {
            Output.Lines.Add(line);
        }

        public static void WriteStream(bool executedFromGUI) {
            foreach (string line in Output.Lines) {
                Console.WriteLine(line);
            }

            Output.Lines.Clear();
        }
    }
}
