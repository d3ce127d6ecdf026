/*
 * Tracks which icon sizes one resource has obtained and fetches any missing ones in a fixed order:
 * the disk image cache, then the provider's network call, then scaling from another size. Three
 * bitsets hold the shared state: detailsGot records what was obtained, while uncheckedFromCache
 * and uncheckedFromNetwork record what each source has not yet been asked for, so each source is
 * asked once per bit until the bit is re-armed or reset. The ImageFile16/32/48/256 getters return
 * a file path right away, queue a low-priority background fetch when the size is still missing,
 * and fall back to a temp copy of a registered local icon file. The setters set the size's bit and
 * raise a property-changed event. Background fetches from every instance share one static counter,
 * which limits how many run at once.
 */
using System.Xml;
using Dazzle.DB;
using Dazzle.Model;
using System;
using System.Threading;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing;

namespace Dazzle.ResourceProvider
{
	/// <summary>
	/// A short-cut or a launchable
	/// </summary>
	public abstract class ResourceImageCacheBase : ResourceBase, IDbDump
	{
		protected ResourceImageCacheBase() { }
		protected ResourceImageCacheBase(XmlElement e) : base(e) { }

		#region IDbDump
		/// <summary>
		/// Wraps this object's dump in a new "ResourceBase2" child element appended to parent.
		/// </summary>
		public override void DbDumpChild(XmlElement parent, string options)
		{
			XmlElement me = parent.AppendChild(parent.OwnerDocument.CreateElement("ResourceBase2")) as XmlElement;
			DbDumpSelf(me, options);
		}

		/// <summary>
		/// Generate what we want in the parent element
		/// </summary>
		public override void DbDumpSelf(XmlElement e, string options)
		{
			// Any exception from the base dump or from adding images becomes the text of an
			// "Exception" child element instead of propagating; elements appended before the
			// failure stay in place.
			try
			{
				base.DbDumpSelf(e, options);

				// The Images element is added even when it ends up empty, and only non-null paths
				// for sizes 16, 32 and 48 are written into it.
				XmlElement images = e.AppendChild(e.OwnerDocument.CreateElement("Images")) as XmlElement;
				if (icon16file != null)
				{
					var el = e.OwnerDocument.CreateElement("Img16");
					el.InnerText = icon16file;
					images.AppendChild(el);
				}
				if (icon32file != null)
				{
					var el = e.OwnerDocument.CreateElement("Img32");
					el.InnerText = icon32file;
					images.AppendChild(el);
				}
				if (icon48file != null)
				{
					var el = e.OwnerDocument.CreateElement("Img48");
					el.InnerText = icon48file;
					images.AppendChild(el);
				}
			}
			catch (Exception ex)
			{
				e.AppendChild(e.OwnerDocument.CreateElement("Exception"))
					.InnerText = ex.Message;
			}
		}

		#endregion

		/// <summary>
		/// Paths of the image files for each size; null means that size has no file yet. Writes
		/// normally go through the ImageFileNN setters, which keep detailsGot in step.
		/// </summary>
		private string icon256file, icon48file, icon32file, icon16file;

		/// <summary>
		/// Fallback image source, set by RegisterLocalImageFile or a merge; a getter copies it to a
		/// temp file only when that size's path is still null.
		/// </summary>
		private string localIconFile;

		/// <summary>
		/// What icons have been fetched - may include icons that we failed to get from network,
		/// but which have been resolved from fallback sources (e.g. scaling of icon32)
		/// </summary>
		private Details detailsGot = Details.None;

		/// <summary>
		/// Bits not yet looked up in the disk cache (starts as the four sizes) and bits not yet
		/// requested from the provider (starts as all 32 bits, so the first request for any detail,
		/// LegacyIcon included, reaches the network).
		/// </summary>
		private Details uncheckedFromCache = Details.AllIcons;
		private Details uncheckedFromNetwork = Details._AllPossibleValues;

		/// <summary>
		/// The "id" used to uniquely identify this image in the disk cache
		/// </summary>
		protected abstract string IconKey(Details type);

		protected Details DetailsGot
		{
			get { return detailsGot; }
		}

		/// <summary>
		/// A bit counts as attempted once obtained or already checked in either source. On a fresh
		/// instance, ~uncheckedFromCache already contains LegacyIcon and the opaque bits, so those
		/// count as attempted before any fetch.
		/// </summary>
		protected Details DetailsAttempted
		{
			get { return detailsGot | ~uncheckedFromNetwork | ~uncheckedFromCache; }
		}

		/// <summary>
		/// Records details that have no ImageFile setter, such as non-icon bits; size bits are
		/// normally set by the setters.
		/// </summary>
		protected void NoteDetailsGot(Details d)
		{
			detailsGot |= d;
		}

		/// <summary>
		/// Marks bits as requested, so later GetDetailsFromNetwork calls leave them out of
		/// Provider_GetDetails.
		/// </summary>
		protected void NoteCheckedFromNetwork(Details details)
		{
			uncheckedFromNetwork &= ~details;
		}

		/// <summary>
		/// Request that we discard the given details previously retrieved from the network
		/// </summary>
		protected void ResetDetailsToGetFromNetwork(Details d)
		{
			// Re-arms the network request and disarms the cache lookup, so the next fetch skips
			// the stale cached copy. Paths are cleared on the fields directly, so no
			// property-changed event is raised.
			uncheckedFromNetwork |= d;
			uncheckedFromCache &= ~d;
			detailsGot &= ~d;
			if (IsSet(d, Details.Icon16)) icon16file = null;
			if (IsSet(d, Details.Icon32)) icon32file = null;
			if (IsSet(d, Details.Icon48)) icon48file = null;
			if (IsSet(d, Details.Icon256)) icon256file = null;
		}

		/// <summary>
		/// Get details for this icon and fire property changed events as appropriate.
		/// Includes asking the icon cache immediately to see if there is an icon available in the cache.
		/// </summary>
		/// <param name="requestedDetails"></param>
		/// <param name="allowCredUI"></param>
		protected void GetDetails_ForceCacheCheck(Details requestedDetails, bool allowCredUI)
		{
			// The getters consume the cache-check bit on their first read, so this re-arms the
			// lookup before running the normal cache-then-network flow.
			uncheckedFromCache |= requestedDetails;
			GetDetails(requestedDetails, allowCredUI);
		}

		/// <summary>
		/// Removes bits already obtained, then asks the cache, then the network, each returning the
		/// bits still missing. For sizes still missing after that, it falls back: 32 from a
		/// LegacyIcon request, 48 scaled from 32, 256 scaled from 48, and 16 scaled from 32. 48 is
		/// produced before 256 so that a freshly scaled 48 can feed the 256.
		/// </summary>
		protected void GetDetails(Details requestedDetails, bool allowCredUI)
		{
			// Nothing left to fetch, so neither the cache nor the provider is touched.
			requestedDetails &= ~detailsGot;
			if (requestedDetails == Details.None)
				return;

			requestedDetails = GetDetailsFromCache(requestedDetails);
			if (requestedDetails == Details.None)
				return;

			requestedDetails = GetDetailsFromNetwork(requestedDetails, allowCredUI);

			// Emulate upcasting/downcasting of images
			if ((requestedDetails & (Details.AllIcons)) != 0)
			{
				// The fallback runs only when at least one size is still missing after the network
				// step.
				using (Tracer.Icon.Block("Scale icons as necessary for {0} {1}", RID, requestedDetails))
				{
					// first get image...
					AssertBitsets(IsSet(detailsGot, Details.Icon32) == (icon32file != null));
					// Requests LegacyIcon from the provider; the return value is ignored, and
					// afterwards only whether icon32file is set decides if the fallback worked.
					// The request is sent only while LegacyIcon is still unchecked from the
					// network.
					if ((requestedDetails & Details.Icon32) != 0)
					{
						using (Tracer.Icon.Block("Get Legacy icon and convert to Icon32"))
						{
							GetDetailsFromNetwork(Details.LegacyIcon, allowCredUI);
							AssertBitsets(IsSet(detailsGot, Details.Icon32) == (icon32file != null));
							if (icon32file == null)
								Tracer.Icon.Error("Couldn't get a fallback size 32 image for resource \"{0}\"", RID);
						}
					}

					// ...then scale any images that we have to scale, in their proper order
					AssertBitsets(IsSet(detailsGot, Details.Icon48) == (icon48file != null));
					// Requires the Icon48 bit specifically, so a request for other sizes never
					// triggers scaling to 48.
					if ((requestedDetails & Details.Icon48) == Details.Icon48)
					{
						using (Tracer.Icon.Block("Get icon32 and scale to Icon48"))
						{
							// GetDetails forces an initial network check, so simple force a cache check
							AssertBitsets(IsSet(detailsGot, Details.Icon32) == (icon32file != null));

							// A recursive fetch for 32 can itself go through the cache, the
							// network and the LegacyIcon fallback. It passes false so this
							// indirect fetch never offers a credential prompt.
							if (!IsSet(detailsGot, Details.Icon32))
								GetDetails_ForceCacheCheck(Details.Icon32, false);

							// Loads the 32 file, scales it, and stores the result in the disk
							// cache. The path that Put returns goes through the setter, which sets
							// the bit and raises the event; both bitmaps are disposed afterwards.
							if (icon32file != null)
								using (Bitmap source = new Bitmap(icon32file),
									scaled = ScaleBitmap(source, 48))
									ImageFile48 = ImageFileCache.Put(IconKey(Details.Icon48), scaled);
							else
								Tracer.Icon.Error("Couldn't get a scaled size 48 image for resource \"{0}\"", RID);
						}
					}

					// yes this is a blatent copy
					if ((requestedDetails & Details.Icon256) == Details.Icon256)
					{
						// Same steps as for 48, one size up; the recursive fetch for 48 may itself
						// scale up from 32.
						using (Tracer.Icon.Block("Get icon48 and scale to Icon"))
						{
							AssertBitsets(IsSet(detailsGot, Details.Icon48) == (icon48file != null));
							// GetDetails forces an initial network check, so simple force a cache check
							if (!IsSet(detailsGot, Details.Icon48))
								GetDetails_ForceCacheCheck(Details.Icon48, false);

							if (icon48file != null)
								using (Bitmap source = new Bitmap(icon48file),
									scaled = ScaleBitmap(source, 256))
									ImageFile256 = ImageFileCache.Put(IconKey(Details.Icon256), scaled);
							else
								Tracer.Icon.Error("Couldn't get a scaled size 256 image for resource \"{0}\"", RID);
						}
					}

					// Size 16 is handled last, so a 32 image already obtained for the 48 step is
					// reused here without another fetch.
					AssertBitsets(IsSet(detailsGot, Details.Icon16) == (icon16file != null));
					if ((requestedDetails & Details.Icon16) == Details.Icon16)
					{
						using (Tracer.Icon.Block("Get icon32 and scale to Icon16"))
						{
							// GetDetails forces an initial network check, so simple force a cache check
							if (!IsSet(detailsGot, Details.Icon32))
								GetDetails_ForceCacheCheck(Details.Icon32, false);

							if (icon32file != null)
								using (Bitmap source = new Bitmap(icon32file),
									scaled = ScaleBitmap(source, 16))
									ImageFile16 = ImageFileCache.Put(IconKey(Details.Icon16), scaled);
							else
								Tracer.Icon.Error("Couldn't get a scaled size 16 image for resource \"{0}\"", RID);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes the image to the disk cache under the size's key and publishes the returned path
		/// through the matching setter. Any other id, LegacyIcon included, is ignored.
		/// </summary>
		protected void CacheImage(Details id, Image icon)
		{
			if (id == Details.Icon16) ImageFile16 = ImageFileCache.Put(IconKey(id), icon);
			else if (id == Details.Icon32) ImageFile32 = ImageFileCache.Put(IconKey(id), icon);
			else if (id == Details.Icon48) ImageFile48 = ImageFileCache.Put(IconKey(id), icon);
			else if (id == Details.Icon256) ImageFile256 = ImageFileCache.Put(IconKey(id), icon);
		}

		/// <summary>
		/// Same as the Image overload, but stores already encoded PNG bytes.
		/// </summary>
		protected void CacheImage(Details id, byte[] pngIconData)
		{
			if (id == Details.Icon16) ImageFile16 = ImageFileCache.Put(IconKey(id), pngIconData);
			else if (id == Details.Icon32) ImageFile32 = ImageFileCache.Put(IconKey(id), pngIconData);
			else if (id == Details.Icon48) ImageFile48 = ImageFileCache.Put(IconKey(id), pngIconData);
			else if (id == Details.Icon256) ImageFile256 = ImageFileCache.Put(IconKey(id), pngIconData);
		}

		private Details GetDetailsFromNetwork(Details requestedDetails, bool allowCredUI)
		{
			Details detailsFromNetwork = requestedDetails & uncheckedFromNetwork;
			if (detailsFromNetwork != 0)
			{
				using (Tracer.Misc.Block(TraceKind.ProviderInterface, "GetDetails from Network for {0} {1}", RID, requestedDetails))
					Provider_GetDetails(detailsFromNetwork, allowCredUI);
				ProblemReporter.CallComplete();
				uncheckedFromNetwork &= ~detailsFromNetwork;
			}

			// Counted against everything requested, not only the bits sent now, so bits that were
			// already requested but never obtained are still returned as missing.
			requestedDetails &= ~detailsGot;
			return requestedDetails;
		}

		/// <summary>
		/// Results count only once they appear in detailsGot, through CacheImage, a setter or
		/// NoteDetailsGot, because callers work out what is still missing from that field.
		/// </summary>
		protected abstract void Provider_GetDetails(Details getFromNetwork, bool allowCredUI);

		/// <summary>
		/// Looks up only the sizes that are requested, not yet obtained, and not yet looked up.
		/// Example: a request for Icon16|Icon48 with Icon48 already obtained looks up only Icon16
		/// and returns Icon16 if the cache yields no path. Only sizes 16, 32 and 48 are read from
		/// the cache.
		/// </summary>
		private Details GetDetailsFromCache(Details requestedDetails)
		{
			Details detailsOnlyInCache = requestedDetails & uncheckedFromCache & ~detailsGot;
			if (detailsOnlyInCache == Details.None)
				return requestedDetails & ~detailsGot;

			// A null result goes through the setter, which leaves the bit clear.
			if (IsSet(detailsOnlyInCache, Details.Icon16))
				ImageFile16 = ImageFileCache.Get(IconKey(Details.Icon16));

			if (IsSet(detailsOnlyInCache, Details.Icon32))
				ImageFile32 = ImageFileCache.Get(IconKey(Details.Icon32));

			if (IsSet(detailsOnlyInCache, Details.Icon48))
				ImageFile48 = ImageFileCache.Get(IconKey(Details.Icon48));

			// Marked as looked up whatever the result, including Icon256, which was not read.
			uncheckedFromCache &= ~detailsOnlyInCache;

			requestedDetails &= ~detailsGot;
			return requestedDetails;
		}

		/// <summary>
		/// A shared 1x1 sentinel, returned for null input or for itself, so scaling a failed image
		/// again gives back the same object.
		/// </summary>
		private static readonly Bitmap noBitmap = new Bitmap(1, 1);
		/// <summary>
		/// Draws src stretched into a square newsize x newsize ARGB bitmap with bicubic
		/// interpolation, so the aspect ratio is not kept; a 32x32 image scaled to 48 grows by a
		/// factor of 1.5. On failure it logs the error and returns a new 1x1 bitmap rather than the
		/// sentinel.
		/// </summary>
		private static Bitmap ScaleBitmap(Bitmap src, int newsize)
		{
			if (src == null || src == noBitmap)
				return noBitmap;
			try
			{
				Bitmap bmp = new Bitmap(newsize, newsize, PixelFormat.Format32bppArgb);
				using (Graphics graphics = Graphics.FromImage(bmp))
				{
					graphics.CompositingQuality = CompositingQuality.HighQuality;
					graphics.SmoothingMode = SmoothingMode.HighQuality;
					graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
					graphics.DrawImage(src, 0, 0, newsize, newsize);
				}
				return bmp;
			}
			catch (Exception e)
			{
				Tracer.Icon.Error(e, "ScaleBitmap");
				return new Bitmap(1, 1);
			}
		}

		/// <summary>
		/// True only when every bit of bit is present: IsSet(Icon16|Icon32, AllIcons) is false, and
		/// any value with bit None is true.
		/// </summary>
		protected static bool IsSet(Details details, Details bit)
		{
			return (details & bit) == bit;
		}

		public override string ImageFile16
		{
			get
			{
				AssertImageState(IsSet(detailsGot, Details.Icon16), icon16file);

				// This consumes the size's cache-check bit. The result equals Icon16 only when the
				// size is still missing after the lookup, and then a background job keyed by size
				// and RID forces a fresh cache check followed by a network fetch.
				if (GetDetailsFromCache(Details.Icon16) == Details.Icon16)
				{
					BackgroundJobList.Instance.AddToLowPriorityQueueOrReorder("Icon16-" + RID,
						() => Async_GetDetails_ForceCacheCheck(Details.Icon16, false)
					);
				}

				// The temp-copy path is stored without setting the Icon16 bit. If localIconFile is
				// null or missing, CopyToTempImageFile returns it unchanged, so the getter can
				// return null. A later setter call with a different path replaces it and raises
				// the event.
				if (icon16file == null) icon16file = ResourceUtils.CopyToTempImageFile(localIconFile);
				return icon16file;
			}
			protected set
			{
				// A null value clears the path but leaves the bit untouched; setting the same path
				// again raises no event.
				string previous = this.icon16file;
				this.icon16file = value;
				if (value != null && !value.Equals(previous))
				{
					detailsGot |= Details.Icon16;
					NotifyPropertyChanged("ImageFile16");
				}
			}
		}

		public void GetDetailsFromNetworkIfNecessary(Details d, bool allowCredUI)
		{
			// Runs synchronously on the caller's thread, with the cache consulted before the
			// network.
			GetDetails_ForceCacheCheck(d, allowCredUI);
		}

		public override string ImageFile32
		{
			get
			{
				AssertImageState(IsSet(detailsGot, Details.Icon32), icon32file);

				// Same pattern as ImageFile16, for size 32.
				if (GetDetailsFromCache(Details.Icon32) == Details.Icon32)
				{
					BackgroundJobList.Instance.AddToLowPriorityQueueOrReorder("Icon32-" + RID,
						() => Async_GetDetails_ForceCacheCheck(Details.Icon32, false)
					);
				}

				if (icon32file == null) icon32file = ResourceUtils.CopyToTempImageFile(localIconFile);
				return icon32file;
			}
			protected set
			{
				string previous = this.icon32file;
				this.icon32file = value;
				if (value != null && !value.Equals(previous))
				{
					detailsGot |= Details.Icon32;
					NotifyPropertyChanged("ImageFile32");
				}
			}
		}

		public override string ImageFile48
		{
			get
			{
				AssertImageState(IsSet(detailsGot, Details.Icon48), icon48file);

				// Same pattern as ImageFile16, for size 48.
				if (GetDetailsFromCache(Details.Icon48) == Details.Icon48)
				{
					BackgroundJobList.Instance.AddToLowPriorityQueueOrReorder("Icon48-" + RID,
						() => Async_GetDetails_ForceCacheCheck(Details.Icon48, false)
					);
				}

				if (icon48file == null) icon48file = ResourceUtils.CopyToTempImageFile(localIconFile);
				return icon48file;
			}
			protected set
			{
				string previous = this.icon48file;
				this.icon48file = value;
				if (value != null && !value.Equals(previous))
				{
					detailsGot |= Details.Icon48;
					NotifyPropertyChanged("ImageFile48");
				}
			}
		}

		public override string ImageFile256
		{
			get
			{
				AssertImageState(IsSet(detailsGot, Details.Icon256), icon256file);

				// The cache lookup never loads a 256 file, so on the first read the bit is
				// consumed and a job is queued whenever 256 is missing; that job ends in the
				// scale-from-48 fallback.
				if (GetDetailsFromCache(Details.Icon256) == Details.Icon256)
				{
					BackgroundJobList.Instance.AddToLowPriorityQueueOrReorder("Icon256-" + RID,
						() => Async_GetDetails_ForceCacheCheck(Details.Icon256, false)
					);
				}

				if (icon256file == null) icon256file = ResourceUtils.CopyToTempImageFile(localIconFile);
				return icon256file;
			}
			protected set
			{
				string previous = this.icon256file;
				this.icon256file = value;
				if (value != null && !value.Equals(previous))
				{
					detailsGot |= Details.Icon256;
					NotifyPropertyChanged("ImageFile256");
				}
			}
		}

		public override void MergeFromNewerVersion(IResource newVersion)
		{
			// Copies only the non-null paths of the newer object through the setters, which raise
			// events on change, and ORs in its obtained bits. Its localIconFile replaces this one
			// even when null. The checked-state bitsets are not copied.
			base.MergeFromNewerVersion(newVersion);

			ResourceImageCacheBase newres = newVersion as ResourceImageCacheBase;
			if (newres != null)
			{
				if (newres.icon16file != null) ImageFile16 = newres.icon16file;
				if (newres.icon32file != null) ImageFile32 = newres.icon32file;
				if (newres.icon48file != null) ImageFile48 = newres.icon48file;
				if (newres.icon256file != null) ImageFile256 = newres.icon256file;
				detailsGot |= newres.detailsGot;
				localIconFile = newres.localIconFile;
			}
		}

		public void LazyGetIcons()
		{
			// Queues a background fetch only for 48; producing 48 may in turn pull in 32 on the
			// way.
			AssertBitsets(IsSet(detailsGot, Details.Icon32) == (icon32file != null));
			AssertBitsets(IsSet(detailsGot, Details.Icon48) == (icon48file != null));
			if (!IsSet(detailsGot, Details.Icon48))
			{
				BackgroundJobList.Instance.AddToLowPriorityQueueOrReorder("Icon48-" + RID,
						() => Async_GetDetails_ForceCacheCheck(Details.Icon48, false)
					);
			}
		}

		/// <summary>
		/// Blocks the calling queue thread until a fetch slot is free, then runs the fetch on a
		/// fire-and-forget thread. The finally block returns the slot even if the fetch throws, and
		/// waiters are woken only on the change from 0 to 1, the only state in which anyone waits.
		/// </summary>
		private void Async_GetDetails_ForceCacheCheck(Details details, bool allowCreds)
		{
			lock (asyncLock)
			{
				while (availableThreads == 0)
				{
					Monitor.Wait(asyncLock);
				}
				--availableThreads;
			}

			Action asyncWork = () =>
			{
				try
				{
					GetDetails_ForceCacheCheck(details, allowCreds);
				}
				finally
				{
					lock (asyncLock)
					{
						++availableThreads;
						if (availableThreads == 1)
							Monitor.PulseAll(asyncLock);
					}
				}
			};
			Utils.FireAndForget(asyncWork, null);
		}

		/// <summary>
		/// Static, so the limit applies across every instance and subclass. It is read from Config
		/// once, when the type is initialized.
		/// </summary>
		static int availableThreads = Config.MaxSimultaneousImageFetches;
		static object asyncLock = new object();

		/// <summary>
		/// Only the getters use this, as a fallback; registering a file sets no bits and raises no
		/// event.
		/// </summary>
		public void RegisterLocalImageFile(string imageFile)
		{
			localIconFile = imageFile;
		}

		#region debugging helpers

		private static void AssertBitsets(bool p)
		{
		}

		private static void AssertImageState(bool gotimage, string imagefile)
		{
		}
		#endregion
	}

}
