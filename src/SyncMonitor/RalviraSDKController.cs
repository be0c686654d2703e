/*
 * Reads the Ralvira environment from the application's config settings and passes the resulting
 * API settings to the base controller each time a controller is constructed.
 */
using System.Configuration;
using Ralvira;

namespace SyncMonitor
{
    public class RalviraSDKController : RalviraController
    {
#pragma warning disable CA1416 // Validate platform compatibility

        /// <summary>
        /// Settings are built statically because base constructor arguments cannot use instance
        /// members.
        /// </summary>
        public RalviraSDKController()
            : base(BuildApiSettings())
        { }

        public static RalviraApiSettings BuildApiSettings()
        {
            // A missing or unparsable RalviraEnvironment value falls back to Staging; the parse is
            // case-sensitive and accepts numeric strings.
            RalviraApiSettings settings = new()
            {
                Environment = Enum.TryParse(ConfigurationManager.AppSettings["RalviraEnvironment"], out RalviraEnvironment env) ? env : RalviraEnvironment.Staging,
            };
            return settings;
        }
    }
}
