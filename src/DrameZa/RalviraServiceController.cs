/*
 * Builds one company's API settings and passes them to the base controller. The environment comes
 * from the RalviraEnvironment app setting, and a missing or unparsable value falls back to
 * Staging. When ApiCreds is null, the username and password passed are null.
 */
using System;
using System.Configuration;
using DataIntegratorShared;
using Ralvira;

namespace DrameZa
{
    /// <summary>
    /// The service's controller: one company's API credentials, the environment from App.config.
    /// </summary>
    public class RalviraServiceController : RalviraController
    {
        public RalviraServiceController(CompanyMeta company)
            : base(BuildApiSettings(company))
        { }

        public static RalviraApiSettings BuildApiSettings(CompanyMeta company)
        {
            RalviraApiSettings settings = new(company.ApiCreds?.Username, company.ApiCreds?.Password)
            {
                Environment = Enum.TryParse(ConfigurationManager.AppSettings["RalviraEnvironment"], out RalviraEnvironment env) ? env : RalviraEnvironment.Staging,
            };
            return settings;
        }
    }
}
