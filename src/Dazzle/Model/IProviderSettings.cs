/*
 * Read-only provider settings that cover Start menu and desktop shortcut paths, unsubscribing on
 * uninstall, and the launch timeout.
 */
using System;

namespace Dazzle.Model {
	public interface IProviderSettings {
		string StartMenuRootUnderPrograms { get; }
		bool UseCategoryAsStartMenuPath { get; }
		bool EnableStartMenuFolder { get; }
		string DesktopRoot { get; }
		bool UseDifferentPathsforStartmenuAndDesktop { get; }
		bool UseCategoryAsDesktopPath { get; }
		bool UnsubscribeOnUninstall { get; }
		TimeSpan LaunchTimeout { get; }
	}
}
