/*
 * Keeps one process-wide list of client thread objects that any code can reach.
 */
using System.Collections.Generic;

namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI {
    internal static class Connections {
        public static List<CalmeniaClientThread> ListcConnectionThreads;
        static Connections() {
            // Runs once before the class is first used, so the list starts empty rather than null.
            ListcConnectionThreads = new List<CalmeniaClientThread>();
        }
    }
}
