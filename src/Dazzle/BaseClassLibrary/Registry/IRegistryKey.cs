/*
 * A read-only view of a registry key: its name and values looked up by name.
 */
namespace Dazzle.BaseClassLibrary.Registry {
	public interface IRegistryKey {
		string Name { get; }

		object GetValue(string name, object defaultValue);
	}
}
