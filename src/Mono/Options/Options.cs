using System.Security.Permissions;

namespace Mono.Options {
	public delegate void OptionAction<TKey, TValue> (TKey key, TValue value);

	/// <summary>
	/// How an option takes its value: none, optional, or required after the name.
	/// </summary>
	public enum OptionValueType {
		None,
		Optional,
		Required,
	}
}
