/*
 * Declares the trace kinds and one shared TraceModule for each area. Every line from a channel
 * starts with its name; Tracer.Launch, for example, writes "Launch: ...".
 */
namespace Dazzle.DB {
	/// <summary>
	/// A kind is written as its member name before the message, as in "Warning text".
	/// </summary>
	public enum TraceKind { Info, Warning, LaunchDebug, ProviderInterface, External, ExternalData }

	public static class Tracer {
		public static readonly TraceModule Launch = new TraceModule("Launch");
		public static readonly TraceModule FTA = new TraceModule("FTA");
		public static readonly TraceModule Rade = new TraceModule("Rade");
		public static readonly TraceModule Icon = new TraceModule("Icon");
		public static readonly TraceModule Misc = new TraceModule("Misc");
		public static readonly TraceModule Controller = new TraceModule("Controller");
		public static readonly TraceModule DServices = new TraceModule("DServices");
		public static readonly TraceModule Install = new TraceModule("Install");
		public static readonly TraceModule UI = new TraceModule("UI");
	}
}
