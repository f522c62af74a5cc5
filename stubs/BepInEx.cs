// Plain stand-in for the BepInEx mod loader: the plugin base class and attribute, settings kept in
// memory, and a log source that writes to the console.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		/// <summary>
		/// BepInEx keeps these as the plugin's GUID, Name and Version; this stub drops them.
		/// </summary>
		public BepInPlugin(string GUID, string Name, string Version) { }
	}

	public class BaseUnityPlugin : MonoBehaviour
	{
		public ConfigFile Config { get; } = new();
		protected ManualLogSource Logger { get; } = new();
	}
}

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		private readonly Dictionary<(string, string), object> entries = [];

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
		{
			if (!entries.TryGetValue((section, key), out object? entry)) entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
			return (ConfigEntry<T>)entry;
		}
	}

	public sealed class ConfigEntry<T>(T value)
	{
		public T Value { get; set; } = value;
	}

	public class ConfigDescription
	{
		/// <summary>
		/// Acceptable values are dropped here, so nothing is clamped to a range, unlike BepInEx.
		/// </summary>
		public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) { }
	}

	public abstract class AcceptableValueBase;

	public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public AcceptableValueRange(T minValue, T maxValue) { }
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		public void LogInfo(object data) => Console.WriteLine($"[Info   ] {data}");
		public void LogWarning(object data) => Console.WriteLine($"[Warning] {data}");
	}
}
