using CommandLine;

namespace PrileRix
{
    /// <summary>
    /// Command-line options: --console runs the reports without the settings window, --log writes
    /// lssims.log.
    /// </summary>
    class Options
    {
        [Option('c', "console", HelpText = "Run the reports and export them, without the settings window.")]
        public bool _console { get; set; }

        [Option('l', "log", HelpText = "Write the messages of the run to a new lssims.log.")]
        public bool _log { get; set; }
    }
}
