/*
 * Keeps images as PNG files in the configured cache directory and maps each key to its file path
 * in a static dictionary. The dictionary is built lazily on the first Get or Put by scanning the
 * directory for .bmp and .png files, keyed by file name without extension. Every dictionary access
 * and every file write happens under one lock. Flush empties the dictionary and deletes the files
 * in the directory.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;

using Dazzle.DB;

/*
 * this cache should be both at mac client and linux hosted. so reads/writes should be thread-safe.
 */
namespace Dazzle.ResourceProvider {
	public static class ImageFileCache	{	
		/// <summary>
		/// Sentinel returned by _Get for a missing key, so the public Get overloads can tell a miss
		/// from a stored path.
		/// </summary>
		private const string flagNoSuchObject = ":::::flagNoSuchObject";
		static Dictionary<string, string> cache; //maps key to path
		
		private static void PopulateCache() {
			cache = new Dictionary<string, string>();
			// With no configured directory the dictionary stays empty but non-null, so the scan is
			// not repeated on later calls.
			if (Config.ImageCacheDir != null) {
				if(!Directory.Exists(Config.ImageCacheDir)) {
					Directory.CreateDirectory(Config.ImageCacheDir);
				}
				foreach(string pathName in Directory.GetFiles(Config.ImageCacheDir)) {
					if(pathName.EndsWith(".bmp")) {
						var key = Path.GetFileNameWithoutExtension(pathName);
						// If a .bmp and a .png share a name, whichever Directory.GetFiles lists
						// later overwrites the other's entry.
						cache[key] = pathName;
					} else if (pathName.EndsWith(".png")) {
						var key = Path.GetFileNameWithoutExtension(pathName);
						cache[key] = pathName;
					}
				}
			}
		}

		private static object cacheLock = new object();

		public static string GetKey(string text) {
			return Utils.StrongIDFromName(text, 20);
		}

		public static bool Get(string key, out string data) {
			string d = _Get(key);
			if(d == flagNoSuchObject) {
				data = null; 
				return false; 
			} else { 
				data = d; 
				return true; 
			}
		}

		public static string Get(string key) {
			string d = _Get(key);
			if(d == flagNoSuchObject) {
				return null; 
			} else {
				return d;
			}
		}

		/// <summary>
		/// Returns either flagNoSuchObject or the filename.
		/// </summary>
		private static string _Get(string key) {
			lock(cacheLock){
				if(cache == null) {
					PopulateCache();
				}
				string value;
				if(cache.TryGetValue(key, out value)) {
					return value;
				} else {
					return flagNoSuchObject;
				}
			}
		}

		/// <summary>
		/// A 1x1 bitmap saved in place of a null image, so a null image still produces a file and
		/// an entry.
		/// </summary>
		static readonly Bitmap noBitmap = new Bitmap(1, 1);

		public static string Put(string key, Image data) {
			string fileName = Path.Combine(Config.ImageCacheDir, key);
			string pngFile =  fileName + ".png";		

			lock(cacheLock) 
			{
				if(cache == null) 
				{
					PopulateCache();
				}

				try 
				{
					if (data == null)
					{
						data = noBitmap;
					}

					// The old file is deleted first; if saving then fails, the key is removed so
					// the dictionary never points at a missing file, and the method returns null.
					if(File.Exists(pngFile))
					{
						File.Delete(pngFile);
					}
					
					data.Save(pngFile, System.Drawing.Imaging.ImageFormat.Png);
					cache[key] = pngFile;
					return pngFile;
				} 
				catch(Exception e) 
				{
					Tracer.Icon.UninterestingError(e, "Failed to overwrite bitmap");
					cache.Remove(key);
				}
			}

			return null;
		}

		public static string Put(string key, byte[] pngData) {			
			if (pngData == null) {
				// Null bytes go through the Image overload, which stores the 1x1 placeholder.
				return Put(key, (Image)null);
			}

			string fileName = Path.Combine(Config.ImageCacheDir, key);
			string pngFile = fileName + ".png";
			
			lock(cacheLock) {
				if(cache == null) {
					PopulateCache();
				}
				try {
					if (File.Exists(pngFile)) {
						File.Delete(pngFile);
					}
					File.WriteAllBytes(pngFile, pngData);
					cache[key] = pngFile;
					return pngFile;
				} catch(Exception e) {
					Tracer.Icon.UninterestingError(e, "Failed to overwrite bitmap");
					cache.Remove(key);
				}
			}
			return null;
		}

		public static void Flush() {
			lock(cacheLock){
				// The dictionary is replaced with an empty one rather than set to null, so later
				// calls do not rescan; files that fail to delete are kept silently.
				cache = new Dictionary<string, string>();
				if(Config.ImageCacheDir != null && Directory.Exists(Config.ImageCacheDir)) {
					foreach(string f in Directory.GetFiles(Config.ImageCacheDir)) {
						try {
							File.Delete(f);
						} catch(Exception) {
						}
					}
				}
			}
		}

	}
}
