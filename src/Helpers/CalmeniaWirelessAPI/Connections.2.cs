using System.Collections.Generic;

namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI
{
    /// <summary>
    /// Process-wide registry of accepted scale connections; each handler adds itself once its
    /// client is accepted.
    /// </summary>
    static class Connections
    {
        public static List<CalmeniaClientThread> ListcConnectionThreads;
        static Connections()
        {
            ListcConnectionThreads = new List<CalmeniaClientThread>();
        }
    }
}
