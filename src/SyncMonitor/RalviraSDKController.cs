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
            RalviraApiSettings settings = new()
            {
                Environment = Enum.TryParse(System.Configuration.ConfigurationManager.AppSettings["RalviraEnvironment"], out Ralvira.RalviraEnvironment env) ? env : Ralvira.RalviraEnvironment.Staging,
            };
            return settings;
        }
    }
}
