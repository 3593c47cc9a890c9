/*
 * Implements MAUI's IPreferences over one public dictionary that tests read directly. sharedName
 * is ignored, and Get casts the stored object to T, so asking for a different type throws.
 */
using Microsoft.Maui.Storage;

namespace Lorvevo.Tests;

/// <summary>The apps' settings store, in memory.</summary>
public class MemoryPreferences : IPreferences
{
	public readonly Dictionary<string, object> Values = new();
	public bool ContainsKey(string key, string sharedName = null) => Values.ContainsKey(key);
	public void Remove(string key, string sharedName = null) => Values.Remove(key);
	public void Clear(string sharedName = null) => Values.Clear();
	public void Set<T>(string key, T value, string sharedName = null) => Values[key] = value;
	public T Get<T>(string key, T defaultValue, string sharedName = null) => Values.TryGetValue(key, out var v) ? (T)v : defaultValue;
}
