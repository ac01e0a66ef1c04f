using System.Collections.Generic;

namespace RalreVio
{
    /// <summary>
    /// Settings shared by the program, the Export code and the settings window: options and
    /// reports from settings.xml, and the run's switches. bLog is read before it is set, so it
    /// starts false.
    /// </summary>
    public static class InputSettings
    {
        public static Dictionary<string, string> dictOptions = new Dictionary<string, string>();
        public static Dictionary<string, bool> dictBool = new Dictionary<string, bool> { { "bLog", false } };
        // SIMS report name to the file name its output is saved under.
        public static Dictionary<string, string> dictReports = new Dictionary<string, string>();
    }
}
