/*
 * Represents one application of a StoreProvider. It is built from an element of the store list or
 * from its cached copy, which share the same shape. It keeps the element's id and ClientTypes, and
 * writes ClientTypes back when cached. Its icons are fetched from the provider at
 * <ConfigURL>/<id>/icon?size=N and stored in the base class's image cache. Install does nothing,
 * and the resource has no thumbprint.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;

using Dazzle.DB;
using Dazzle.DeliveryServicesClient.DeliveryServices;
using Dazzle.Model;

namespace Dazzle.ResourceProvider {
    /// <summary>
    /// An application of a store, built from its &lt;resource id=".."&gt; element.
    /// </summary>
    public class StoreResource : ResourceImageCacheBase {
        /// <summary>
        /// The sizes Provider_GetDetails can fetch. LegacyIcon is not listed because the size 32
        /// request serves it.
        /// </summary>
        private static readonly Details[] IconSizes = { Details.Icon16, Details.Icon32, Details.Icon48, Details.Icon256 };

        private readonly StoreProvider provider;
        private readonly ClientTypes clientTypes;

        public StoreResource(StoreProvider provider, XmlElement e)
            : base(e) {
            this.provider = provider;
            // A missing id attribute gives an empty string rather than null.
            Id = e.GetAttribute("id");
            XmlElement types = Utils.GetChildByTagName(e, "ClientTypes");
            // A missing ClientTypes child is parsed as the empty string.
            clientTypes = ClientTypes.Parse(types == null ? "" : types.InnerText);
        }

        public string Id { get; private set; }

        /// <summary>
        /// Combines the provider id with this id, so the same app id in two stores gives two
        /// different RIDs.
        /// </summary>
        public override string RID { get { return ResourceUtils.RIDFromParts(provider.ID, Id); } }
        public override IProvider Provider { get { return provider; } }
        /// <summary>
        /// Checks on every read whether the file at Config.ObrotroICAPath exists.
        /// </summary>
        public override bool HaveSuitableClient { get { return File.Exists(Config.ObrotroICAPath); } }
        public override string ExtensionClientTypes { get { return clientTypes.ToExtensionClientTypes(SupportsOfflineUse); } }
        public override IEnumerable<string> FileExtensions { get { return null; } }

        public override InstallerJob.Status Install(bool isInitialSubscribe, bool allowCredUI) {
            return InstallerJob.Status.None;
        }

        public override string GetThumbprint() {
            return null;
        }

        public override void SaveServerStateToXml(XmlElement e) {
            base.SaveServerStateToXml(e);
            // Writes ClientTypes as a child element, so the constructor can parse it back from the
            // cached element.
            Utils.AppendChild(e, "ClientTypes").InnerText = clientTypes.ToString();
        }

        private static int IconSize(Details d) {
            switch (d) {
                case Details.Icon16: return 16;
                case Details.Icon48: return 48;
                case Details.Icon256: return 256;
                // Icon32 and every other value, LegacyIcon included, map to 32.
                default: return 32;
            }
        }

        protected override string IconKey(Details type) {
            // The key is built from the RID followed by the size (RID "x" with Icon48 gives
            // "x48"), so each size is cached separately.
            return ImageFileCache.GetKey(RID + IconSize(type));
        }

        /// <summary>
        /// Fetches the icons of the asked sizes from the store (the legacy icon is its size 32).
        /// </summary>
        protected override void Provider_GetDetails(Details getFromNetwork, bool allowCredUI) {
            foreach (Details icon in IconSizes) {
                // Skips sizes that were not asked for, except that asking for LegacyIcon also
                // fetches size 32.
                if (!IsSet(getFromNetwork, icon) && !(icon == Details.Icon32 && IsSet(getFromNetwork, Details.LegacyIcon))) {
                    continue;
                }
                try {
                    // Sends one request per size. A CommsError for one size is logged, and the
                    // loop goes on to the next size.
                    DSWebResponse response = provider.Get(provider.ResourceURL(Id, "icon?size=" + IconSize(icon)));
                    // Any status other than 200 is only traced, and that size stays uncached.
                    if (response.Status == HttpStatusCode.OK) {
                        CacheImage(icon, response.Content);
                    } else {
                        Tracer.Icon.Trace("No icon {0} for {1}: {2}", IconSize(icon), RID, response.Status);
                    }
                } catch (CommsError e) {
                    Tracer.Icon.NetworkError(e, "Icon fetch failed for " + RID);
                }
            }
        }
    }
}
