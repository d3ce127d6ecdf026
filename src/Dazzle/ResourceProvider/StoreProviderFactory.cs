/*
 * Makes StoreProvider objects only for absolute http or https URLs that
 * ResourceUtils.IsResourcesURL accepts; Load and Create return null for any other URL. Create
 * writes a new registry key named after a hash of the URL and then calls Load on it, so both paths
 * go through the same check.
 */
using System;
using System.Net;

using Microsoft.Win32;

using Dazzle.DeliveryServicesClient.DeliveryServices;
using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;
using Dazzle.Model;

namespace Dazzle.ResourceProvider {
    /// <summary>
    /// Makes the providers of stores whose URL is a resources URL.
    /// </summary>
    public class StoreProviderFactory : IProviderFactory {
        private static bool IsStoreURL(string url) {
            Uri uri;
            // Relative URLs, other schemes such as ftp, and null all fail here; TryCreate returns
            // false on null instead of throwing.
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && ResourceUtils.IsResourcesURL(uri);
        }

        public IProvider Load(IGlobalState state, RegistryKey key) {
            // A key whose ConfigURL is missing, or is not a string (a DWORD, say), gives null
            // instead of an exception.
            return IsStoreURL(key.GetValue("ConfigURL") as string) ? new StoreProvider(state, key, this) : null;
        }

        public IProvider Create(IGlobalState state, RegistryKey parentKey, string friendlyName, string configURL, string fromAdmin) {
            if (!IsStoreURL(configURL)) {
                return null;
            }
            // The key name is the first 16 hex characters of the URL's SHA-256, so a given URL
            // always maps to the same subkey. Creating it again reopens that key and overwrites
            // its values.
            using (RegistryKey key = parentKey.CreateSubKey(Utils.StrongIDFromName(configURL, 16))) {
                key.SetValue("FriendlyName", friendlyName ?? "");
                key.SetValue("ConfigURL", configURL);
                // A null fromAdmin is stored as the text "false".
                key.SetValue("ConfiguredByAdministator", fromAdmin ?? "false");
                return Load(state, key);
            }
        }

        public ValidateURLStatus ValidateURLEnteredByUser(string url, out string newID, bool useNetwork) {
            // newID is the URL as given, whatever the result.
            newID = url;
            if (!IsStoreURL(url)) {
                return ValidateURLStatus.Invalid;
            }
            // When useNetwork is false, a URL that passes IsStoreURL is Valid without any request
            // being sent.
            if (useNetwork) {
                try {
                    // Only a 200 answer counts, and the body is not checked. new Uri cannot throw
                    // here, because IsStoreURL has already parsed the URL as absolute.
                    if (new BasicDeliveryWebService().SendAndReceive(new DSWebRequest(new Uri(url))).Status != HttpStatusCode.OK) {
                        return ValidateURLStatus.NoResponse;
                    }
                } catch (WebException) {
                    return ValidateURLStatus.NoResponse;
                }
            }
            return ValidateURLStatus.Valid;
        }
    }
}
