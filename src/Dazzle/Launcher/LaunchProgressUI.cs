/*
 * Shows and closes the progress notification for one launch and lets a cancel from that
 * notification reach the launch. A static map from notification id to instance, always locked on
 * the map itself, lets Cancel and HideAll find instances by id. Show opens the notification at
 * most once per id, while Dispose closes it after Delay on a fire-and-forget action; a launchBoxId
 * of 0 means nothing is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dazzle.DB;
using Dazzle.Install;
using Env = Dazzle.Install.Env;

namespace Dazzle.Launcher
{
	public class LaunchProgressUI : IDisposable
	{

		private string displayName, displayIcon;
		private static Dictionary<uint, LaunchProgressUI> launchUIMap = new Dictionary<uint, LaunchProgressUI>();
		private uint launchBoxId;

		public bool Cancelled { get; set;}

		public TimeSpan Delay { get;  set;}

		public LaunchProgressUI(String obrotroId)
		{
			Delay = TimeSpan.FromSeconds(1.5);

            var results = Env.Installer.InstalledApps.Where(app => app.ObrotroId == obrotroId); 
			// With zero or several matching apps, displayName stays null and the notification text
			// is formatted without a name.
			if(results.Count() == 1)
            {
                var app = results.First();
                displayName = app.DisplayName;
                displayIcon = app.DisplayIcon;
			}
		}

		public void Show()
		{
			lock (launchUIMap)
			{
				if (launchBoxId == 0 && !Cancelled)
				{
					try
					{
						launchBoxId = AppReceiverDLL.ShowProgressNotification(CommonResource.LaunchProgressUI_Show_Contacting_store, string.Format(CommonResource.LaunchBoxMoreInfo, displayName));
					}
					catch (Exception e) 
					{
						Tracer.Launch.Error(e, "AppReceiverDLL.ShowLaunchBox exception");
					}
					if (launchBoxId != 0)
					{
						launchUIMap[launchBoxId] = this;
					}
				}
			}
		}

		public void HideDelayed()
		{
			// A Delay under one second closes at once, which resets launchBoxId so the delayed
			// branch below is skipped.
			if (Delay.TotalSeconds < 1)
			{
				this.HideNow();	
			}
			if (launchBoxId != 0)
			{
				Action method = () =>
				{
							System.Threading.Thread.Sleep(Delay);
							lock (launchUIMap)
							{
								// Checked again under the lock because Cancel or HideNow may have
								// closed the notification during the sleep.
								if (launchBoxId == 0)
									return;
								try
								{
									AppReceiverDLL.CloseProgressNotification(launchBoxId);
									launchUIMap.Remove(launchBoxId);
									launchBoxId = 0; 
								}
								catch (Exception e)
								{
									Tracer.Launch.Error(e, "AppReceiverDLL.CloseLaunchBox exception");
								}
							}
				};
				Utils.FireAndForget(method);
			}
		}
		public void HideNow()
		{
			lock (launchUIMap)
			{
				if (launchBoxId != 0)
				{
					try
					{
								AppReceiverDLL.CloseProgressNotification(launchBoxId);
					}
					catch (Exception e)
					{
						Tracer.Launch.Error(e, "AppReceiverDLL.CloseLaunchBox exception");
					}
					// Removal and reset run even when closing throws, so the instance always
					// leaves the map.
					launchUIMap.Remove(launchBoxId);
					
					launchBoxId = 0;
				}
			}
		}

		/// <summary>
		/// An id not in the map is ignored; setting Cancelled stops a later Show and is polled by
		/// the launch retry loop.
		/// </summary>
		public static void Cancel(uint launchBoxId)
		{
			lock (launchUIMap)
			{
				if (launchUIMap.ContainsKey(launchBoxId))
				{
					LaunchProgressUI progress = launchUIMap[launchBoxId];
					progress.Cancelled = true;
					progress.HideNow();
				}
			}
		}
		public static void HideAll()
		{
			using(Tracer.UI.Block("LaunchProgressUI HideAll"))
			{
				lock (launchUIMap)
				{
					// Copied first because HideNow removes entries while the loop runs; the nested
					// lock is re-entrant on the same thread.
					var boxes = new List<LaunchProgressUI>(launchUIMap.Values);
					foreach (LaunchProgressUI  box in boxes)
					{
						box.HideNow();
					}
				}
			}
		}

		public void Dispose()
		{
			HideDelayed();
		}
	}
}
