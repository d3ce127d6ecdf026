/*
 * Talks to a store over HTTP. GetResources fetches the XML list at ConfigURL and turns each child
 * element into a StoreResource. GetICAFile fetches a resource's launch file, and StoreResource
 * uses Get and ResourceURL to fetch icons. The constructor reads identity and options from the
 * provider's registry key, and each property setter writes its value back under HKCU. A network
 * failure or an unexpected status becomes a CommsError, and a 503 answer becomes a RetryException
 * that carries the wait and a retry key. The resource list is cached to XML and restored through
 * CacheResourceToXml and RestoreResourceFromXml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

using Microsoft.Win32;

using Dazzle.DB;
using Dazzle.DeliveryServicesClient.DeliveryServices;
using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;
using Dazzle.Model;

namespace Dazzle.ResourceProvider {
    /// <summary>
    /// A store that lists its resources at its ConfigURL, and serves &lt;ConfigURL&gt;/&lt;id&gt;/launch
    /// (the ICA file) and &lt;ConfigURL&gt;/&lt;id&gt;/icon?size=N (a PNG) for each of them.
    /// Its properties are the values of its registry key.
    /// </summary>
    public class StoreProvider : ProviderBase, IICAProvider {
        private readonly string id;
        private readonly IProviderFactory factory;
        /// <summary>
        /// One web client per provider, which Get uses for every request.
        /// </summary>
        private readonly BasicDeliveryWebService web = new BasicDeliveryWebService();

        private string friendlyName, description, serviceRecordId, configURL, configuredByAdministator;
        private bool enabledByAdmin;
        /// <summary>
        /// Null when the registry value is missing or is not a boolean; otherwise it holds the
        /// user's choice.
        /// </summary>
        private bool? enabledUserOverride;

        public StoreProvider(IGlobalState state, RegistryKey key, IProviderFactory factory)
            : base(state, key, Tracer.DServices) {
            this.factory = factory;
            // Name is the key's full registry path, and the text after the last backslash becomes
            // the id.
            id = key.Name.Substring(key.Name.LastIndexOf('\\') + 1);
            friendlyName = key.GetValue("FriendlyName") as string;
            description = key.GetValue("Description") as string;
            serviceRecordId = key.GetValue("ServiceRecordId") as string;
            configURL = key.GetValue("ConfigURL") as string;
            configuredByAdministator = key.GetValue("ConfiguredByAdministator") as string;
            // The store is enabled unless the value is "false" in any case. A missing value or a
            // non-string one, such as a DWORD 0, leaves it enabled.
            enabledByAdmin = !string.Equals(key.GetValue("EnabledByAdmin") as string, "false", StringComparison.OrdinalIgnoreCase);
            bool enabled;
            // bool.TryParse accepts "true" or "false" in any case. The empty string that the
            // setter writes for null, or any other text, gives null.
            enabledUserOverride = bool.TryParse(key.GetValue("EnabledUserOverride") as string, out enabled) ? enabled : (bool?)null;
            ReInitSettings();
        }

        private void WriteValue(string name, string value) {
            // RegistryKeyUnderCU comes from ProviderBase. When it is null, or the key no longer
            // opens, the setter still changes the field but nothing is stored.
            if (RegistryKeyUnderCU != null) {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeyUnderCU, true)) {
                    if (key != null) {
                        // SetValue cannot store null, so null is written as "". Every value, flags
                        // included, is written as REG_SZ text, which the constructor reads back
                        // with "as string".
                        key.SetValue(name, value ?? "", RegistryValueKind.String);
                    }
                }
            }
        }

        public override string ID { get { return id; } }

        public override IProviderFactory Factory { get { return factory; } }

        public override string FriendlyName {
            get { return friendlyName; }
            set { friendlyName = value; WriteValue("FriendlyName", value); }
        }

        public override string Description {
            get { return description; }
            set { description = value; WriteValue("Description", value); }
        }

        public override string ServiceRecordId {
            get { return serviceRecordId; }
            // Unlike the other setters, this one also calls ReInitSettings, and only after both
            // the field and the registry value are updated.
            set { serviceRecordId = value; WriteValue("ServiceRecordId", value); ReInitSettings(); }
        }

        public override string ConfigURL {
            get { return configURL; }
            set { configURL = value; WriteValue("ConfigURL", value); }
        }

        public override bool EnabledByAdmin {
            get { return enabledByAdmin; }
            set { enabledByAdmin = value; WriteValue("EnabledByAdmin", value ? "true" : "false"); }
        }

        public override bool? EnabledUserOverride {
            get { return enabledUserOverride; }
            // Null is written as "", which the constructor's bool.TryParse turns back into null.
            set { enabledUserOverride = value; WriteValue("EnabledUserOverride", value.HasValue ? (value.Value ? "true" : "false") : ""); }
        }

        public override string ConfiguredByAdministator {
            get { return configuredByAdministator; }
            set { configuredByAdministator = value; WriteValue("ConfiguredByAdministator", value); }
        }

        /// <summary>The store holds no credentials.</summary>
        public override void FlushCredentials(bool keepUsername) {
        }

        /// <summary>
        /// Returns Failed whatever the arguments are.
        /// </summary>
        public override ReconnectStatus ReconnectUserSessions(bool allowCredUi, string appToLookFor) {
            return ReconnectStatus.Failed;
        }

        internal string ResourceURL(string resourceId, string action) {
            return ConfigURL.TrimEnd('/') + "/" + Uri.EscapeDataString(resourceId) + "/" + action;
        }

        /// <summary>
        /// GET of the URL; a failure to get an answer is a CommsError.
        /// </summary>
        internal DSWebResponse Get(string url) {
            // new Uri throws UriFormatException on a malformed URL, and that exception is not
            // turned into a CommsError; only WebException is translated.
            try {
                return web.SendAndReceive(new DSWebRequest(new Uri(url)));
            } catch (WebException e) {
                throw new CommsError(this, e.Message, CredentialsFailure.None, e, true) {
                    WasCertificateError = e.Status == WebExceptionStatus.TrustFailure
                };
            }
        }

        protected override IList<IResource> GetResources(bool allowCredUi) {
            DSWebResponse response = Get(ConfigURL);
            // Any status other than 200 OK becomes a CommsError that names the status.
            if (response.Status != HttpStatusCode.OK) {
                throw new CommsError(this, "The store answered " + response.Status, CredentialsFailure.None, null, true);
            }
            XmlDocument doc = new XmlDocument();
            // The body is parsed as XML, and malformed content throws an XmlException that is not
            // wrapped.
            doc.Load(new MemoryStream(response.Content));
            // Each element directly under the root becomes a resource, whatever its tag. OfType
            // skips text and comment nodes, and an empty root gives an empty list.
            return doc.DocumentElement.ChildNodes.OfType<XmlElement>()
                .Select(e => (IResource)new StoreResource(this, e)).ToList();
        }

        protected override string CachingFileVersion() {
            return "1";
        }

        protected override void CacheResourceToXml(XmlElement parent, IResource r) {
            // Resources of other types are skipped and so are not cached.
            StoreResource resource = r as StoreResource;
            if (resource != null) {
                XmlElement e = Utils.AppendChild(parent, "resource");
                // The id is written as an attribute because StoreResource's constructor reads it
                // with GetAttribute("id") on restore. SaveServerStateToXml adds the rest,
                // including ClientTypes.
                e.SetAttribute("id", resource.Id);
                resource.SaveServerStateToXml(e);
            }
        }

        protected override IResource RestoreResourceFromXml(XmlElement el) {
            // A cached element has the same shape as an element of the store list, so the same
            // constructor rebuilds the resource.
            return new StoreResource(this, el);
        }

        public string GetICAFile(string resourceId, string retryKey, bool allowCredUi, out string url, bool isRequestForPreLaunch) {
            // url is set before any request, so the caller has it even when an exception follows.
            // When an earlier 503 supplied a retry key, it is appended as an escaped query.
            url = ResourceURL(resourceId, "launch");
            if (retryKey != null) {
                url += "?retrykey=" + Uri.EscapeDataString(retryKey);
            }
            DSWebResponse response = Get(url);
            switch (response.Status) {
                case HttpStatusCode.OK:
                    // The ICA file is decoded as UTF-8, whatever charset the response declares.
                    return Encoding.UTF8.GetString(response.Content);
                case HttpStatusCode.ServiceUnavailable:
                    // Retry-After is a number of seconds or an HTTP date
                    string retryAfter = response.Headers["Retry-After"] ?? "0";
                    int seconds;
                    if (!int.TryParse(retryAfter, out seconds)) {
                        // A date gives the whole seconds left until then, and never less than 0: a
                        // date 90.7 s ahead gives 90, and a date in the past gives 0. Text that is
                        // neither a number nor a date makes DateTimeOffset.Parse throw
                        // FormatException.
                        seconds = Math.Max(0, (int)(DateTimeOffset.Parse(retryAfter, CultureInfo.InvariantCulture) - DateTimeOffset.UtcNow).TotalSeconds);
                    }
                    // X-Retry-Key may be absent, which leaves retryKey null. GetICAFile takes the
                    // key as retryKey on a later call.
                    throw new RetryException {
                        retryKey = response.Headers["X-Retry-Key"],
                        retrySpan = TimeSpan.FromSeconds(seconds)
                    };
                case HttpStatusCode.NotFound:
                    // A 404 sets WasAppRemoved and the ResourceUnavailable error id, unlike the
                    // generic error at the end.
                    throw new CommsError(this, resourceId + " is unavailable") { ErrorId = "ResourceUnavailable", WasAppRemoved = true };
                // HttpStatusCode in .NET Framework has no named member for 429, so the number is
                // cast. The error is flagged as a session limit.
                case (HttpStatusCode)429:
                    throw new CommsError(this, "Session limit exceeded") { IsSessionLimitExceeded = true };
                default:
                    throw new CommsError(this, "The store answered " + response.Status, CredentialsFailure.None, null, true);
            }
        }
    }
}
