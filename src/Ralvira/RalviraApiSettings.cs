using System;
using System.Configuration;
using System.Linq;

namespace Ralvira
{
    /// <summary>
    /// Connection settings shared by the controllers. Environment takes part in equality only
    /// through the base address it resolves to.
    /// </summary>
    public class RalviraApiSettings : IEquatable<RalviraApiSettings>
    {
        //============================================================
        #region --------================== Events ======================
        //============================================================

        public delegate void RalviraApiSettingsChangedHandler(RalviraApiSettingsChangedEventArgs args);
        /// <summary>
        /// Within this class, only the ApiKey and SecretKey setters raise this event, and only when
        /// the value actually changes.
        /// </summary>
        public event RalviraApiSettingsChangedHandler OnChanged;

        #endregion

        //============================================================
        #region --------=============== Member Variables ==============
        //============================================================

        private bool _isDirty;

        private string _apiKey;
        private string _secretKey;
        /// <summary>
        /// Matches the default branch of the BaseApiServiceUrl getter.
        /// </summary>
        private RalviraEnvironment _environment = RalviraEnvironment.Staging;
        /// <summary>
        /// Null means not yet resolved. The getter fills it from Environment on the first read and
        /// keeps it.
        /// </summary>
        private string _baseApiServiceUrl;
        /// <summary>
        /// Milliseconds.
        /// </summary>
        private int _apiTimeout = 10000;

        #endregion

        //============================================================
        #region --------================ Properties ==================
        //============================================================

        /// <summary>Returns true if any of the settings were changed on this entity.</summary>
        public virtual bool IsDirty
        {
            // Set by the ApiKey and SecretKey setters. Nothing in this class clears it.
            get { return _isDirty; }
        }

        /// <summary>Gets or sets the <see cref="RalviraEnvironment">Ralvira Environment</see> used in the client library connection to the 
        /// data service. If the property is not set, the environment defaults to <see cref="RalviraEnvironment.Staging"/>.</summary>
        public RalviraEnvironment Environment
        {
            get { return _environment; }
            set { _environment = value; }
        }

        /// <summary>Gets or sets the key to be transmitted with each API request.</summary>
        public virtual string ApiKey
        {
            get { return _apiKey; }
            set
            {
                // Assigning an equal value does nothing: no dirty flag and no event. Two nulls
                // count as equal.
                if (!String.Equals(_apiKey, value))
                {
                    _apiKey = value;
                    _isDirty = true;
                    FireChangedEvent("ApiKey", value);
                }
            }
        }

        /// <summary>Gets or sets the secret key to be transmitted with each API request.</summary>
        public virtual string SecretKey
        {
            get { return _secretKey; }
            set
            {
                if (!String.Equals(_secretKey, value))
                {
                    _secretKey = value;
                    _isDirty = true;
                    FireChangedEvent("SecretKey", value);
                }
            }
        }

        /// <summary>Gets or Sets the base URL that all API requests are made from.
        /// If the URL is not set, it defaults to the URL of the selected <see cref="Environment"/>.</summary>
        public virtual string BaseApiServiceUrl
        {
            get
            {
                // Resolved once and cached. Set Environment before the first read, because later
                // changes to it do not re-resolve an address that is already cached.
                if (_baseApiServiceUrl == null)
                {

                    switch (this.Environment)
                    {
                        case RalviraEnvironment.Live:
                            _baseApiServiceUrl = "https://api.payables.example/api/Rest";
                            break;

                        case RalviraEnvironment.Development:
                            _baseApiServiceUrl = "https://dev.payables.example/api/Rest";
                            break;

                        case RalviraEnvironment.Custom:
                            _baseApiServiceUrl = (ConfigurationManager.AppSettings["BaseApiServiceUrl"] ?? String.Empty).Trim('/', ' ').ToLower();
                            break;

                        // Any environment value not listed above falls back to the staging
                        // address.
                        default:
                        case RalviraEnvironment.Staging:
                            _baseApiServiceUrl = "https://staging.payables.example/api/Rest";
                            break;
                    }
                }
                return _baseApiServiceUrl;
            }
            set
            {
                // Ignored unless Environment is Custom. The value is stored as given: it is not
                // trimmed or lower-cased, and it does not mark the settings dirty or raise the
                // event.
                if (this.Environment == RalviraEnvironment.Custom)
                {
                    if (!String.Equals(_baseApiServiceUrl, value))
                    {
                        _baseApiServiceUrl = value;
                    }
                }
            }
        }

        /// <summary>Specifies the timeout, in milliseconds,  for the web client connection to the web service.(Default = 10000ms)
        /// The maximum value for this property is UInt32.MaxValue, or any negative value to specify an infinite time-out.</summary>
        public virtual int ApiTimeout
        {
            get { return _apiTimeout; }
            // No range check is applied.
            set { _apiTimeout = value; }
        }

        #endregion

        //============================================================
        #region --------================ Constructors ==================
        //============================================================

        /// <summary>
        /// Initializes a <see cref="RalviraApiSettings"/> object.
        /// </summary>
        public RalviraApiSettings()
            : base()
        {
        }

        /// <summary>
        /// Initializes a <see cref="RalviraApiSettings"/> object, populating only the <see cref="ApiKey"/> and <see cref="SecretKey"/> properties.
        /// </summary>
        /// <param name="secretKey">The secret key used to sign service requests.</param>
        /// <param name="apiKey">The shared key used to identify the service request signer.</param>
        public RalviraApiSettings(string apiKey, string secretKey)
            : this()
        {
            // Assigns the fields directly rather than through the setters, so IsDirty stays false
            // and OnChanged is not raised.
            _apiKey = apiKey;
            _secretKey = secretKey;
        }

        #endregion

        //============================================================
        #region --------================= Equality =====================
        //============================================================

        /// <summary>Determines whether this API settings object and another API settings object are equal.</summary>
        /// <param name="other">An API settings object to compare against.</param>
        /// <returns>True if all the properties for each object are the same.  Otherwise, False.</returns>
        public virtual bool Equals(RalviraApiSettings other)
        {
            if (other == null)
                return false;

            if (!String.Equals(ApiKey, other.ApiKey))
                return false;
            if (!String.Equals(SecretKey, other.SecretKey))
                return false;
            // Reading the property here resolves and caches the address on both objects.
            if (!String.Equals(BaseApiServiceUrl, other.BaseApiServiceUrl))
                return false;
            if (ApiTimeout != other.ApiTimeout)
                return false;

            return true;
        }

        #endregion

        //============================================================
        #region --------================ Other Methods =================
        //============================================================

        /// <summary>Fires the Changed event.  For internal use only.</summary>
        /// <param name="settingName">The name of the setting that changed.</param>
        /// <param name="settingValue">The new value of the setting.</param>
        protected virtual void FireChangedEvent(string settingName, object settingValue)
        {
            // A delegate with no subscribers is null, so it is only invoked when handlers exist.
            if (OnChanged != null)
                OnChanged(new RalviraApiSettingsChangedEventArgs(settingName, settingValue, this));
        }

        #endregion
    }


    /// <summary>
    /// Settings is null when the two-argument or parameterless constructor is used.
    /// </summary>
    public class RalviraApiSettingsChangedEventArgs : EventArgs
    {
        private string _settingName;
        private object _settingValue;
        private RalviraApiSettings _settings;

        /// <summary>Gets or sets the name of the setting that was changed.</summary>
        public virtual string SettingName
        {
            get { return _settingName; }
            set { _settingName = value; }
        }

        /// <summary>Gets or sets the value of the setting that was changed.</summary>
        public virtual object SettingValue
        {
            get { return _settingValue; }
            set { _settingValue = value; }
        }

        /// <summary>Gets or sets the Ralvira API settings that were changed.</summary>
        public RalviraApiSettings Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        /// <summary>Initializes a <see cref="RalviraApiSettingsChangedEventArgs"/> object.</summary>
        public RalviraApiSettingsChangedEventArgs() : this(null, null, null) { }

        /// <summary>Initializes a <see cref="RalviraApiSettingsChangedEventArgs"/> object.</summary>
        /// <param name="settingName">The setting that was changed.</param>
        /// <param name="settingValue">The new value of the setting that was changed.</param>
        public RalviraApiSettingsChangedEventArgs(string settingName, object settingValue) : this (settingName, settingValue, null) { }

        /// <summary>Initializes a <see cref="RalviraApiSettingsChangedEventArgs"/> object.</summary>
        /// <param name="settingName">The setting that was changed.</param>
        /// <param name="settingValue">The new value of the setting that was changed.</param>
        /// <param name="settings">The API settings entity that is the source of the change.</param>
        public RalviraApiSettingsChangedEventArgs(string settingName, object settingValue, RalviraApiSettings settings)
        {
            this.SettingName = settingName;
            this.SettingValue = settingValue;
            this.Settings = settings;
        }
    }
}
