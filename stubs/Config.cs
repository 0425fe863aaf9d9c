// Stands in for the loader's configuration classes (BepInEx.Configuration); not the real ones. Only what the
// plugin calls, plus reading and writing the .cfg text file: [Section] lines, "## description" and
// "# Setting type/Default value" comment lines, and "Key = value" lines, values in the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
	// A record, so two definitions with the same section and key are equal (it's a dictionary key).
	public sealed record ConfigDefinition(string Section, string Key);

	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
		{
			ConfigFile = file;
			Definition = definition;
			SettingType = settingType;
			DefaultValue = defaultValue;
			Description = description;
		}

		public ConfigFile ConfigFile { get; }
		public ConfigDefinition Definition { get; }
		public Type SettingType { get; }
		public object DefaultValue { get; }
		public string Description { get; }
		public abstract object BoxedValue { get; set; }

		public string GetSerializedValue() => Write(BoxedValue);

		// Throws when the text doesn't parse as the setting's type; the value is then unchanged.
		public void SetSerializedValue(string value) => BoxedValue = Read(value, SettingType);

		internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

		internal static object Read(string text, Type type) =>
			type == typeof(string) ? text : type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T _value;

		internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
			: base(file, definition, typeof(T), defaultValue, description) => _value = defaultValue;

		// Setting the value saves the file.
		public T Value
		{
			get => _value;
			set { _value = value; ConfigFile.Save(); }
		}

		public override object BoxedValue { get => Value; set => Value = (T)value; }

		internal void Load(string text) => _value = (T)Read(text, typeof(T));
	}

	public class ConfigFile
	{
		private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>(); // in bind order
		private readonly BepInPlugin _owner;

		public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
		{
			ConfigFilePath = configPath;
			_owner = ownerMetadata;
			if (File.Exists(configPath))
				Reload();
			if (saveOnInit)
				Save();
		}

		public string ConfigFilePath { get; }

		// Values read from the file that no Bind has claimed yet; saved back as they are.
		private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

		private void Reload()
		{
			string section = string.Empty;
			foreach (string raw in File.ReadAllLines(ConfigFilePath))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					section = line.Substring(1, line.Length - 2).Trim();
					continue;
				}
				int eq = line.IndexOf('=');
				if (eq > 0)
					OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			var definition = new ConfigDefinition(section, key);
			ConfigEntryBase bound = _entries.Find(e => e.Definition == definition);
			if (bound != null)
				return (ConfigEntry<T>)bound;
			var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
			if (OrphanedEntries.TryGetValue(definition, out string saved))
			{
				// A value that doesn't parse leaves the default.
				try { entry.Load(saved); } catch (FormatException) { } catch (OverflowException) { }
				OrphanedEntries.Remove(definition);
			}
			_entries.Add(entry);
			Save();
			return entry;
		}

		public void Save()
		{
			var sb = new StringBuilder();
			if (_owner != null)
			{
				sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
				sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
				sb.AppendLine();
			}
			var sections = _entries.Select(e => e.Definition.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section))
				.Distinct().OrderBy(s => s, StringComparer.Ordinal);
			foreach (string section in sections)
			{
				sb.AppendLine($"[{section}]");
				sb.AppendLine();
				foreach (ConfigEntryBase e in _entries.Where(e => e.Definition.Section == section))
				{
					if (!string.IsNullOrEmpty(e.Description))
						sb.AppendLine("## " + e.Description.Replace("\r", "").Replace("\n", "\n## "));
					sb.AppendLine("# Setting type: " + e.SettingType.Name);
					sb.AppendLine("# Default value: " + ConfigEntryBase.Write(e.DefaultValue));
					sb.AppendLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
					sb.AppendLine();
				}
				foreach (KeyValuePair<ConfigDefinition, string> o in OrphanedEntries.Where(o => o.Key.Section == section))
				{
					sb.AppendLine($"{o.Key.Key} = {o.Value}");
					sb.AppendLine();
				}
			}
			string dir = Path.GetDirectoryName(ConfigFilePath);
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			File.WriteAllText(ConfigFilePath, sb.ToString());
		}
	}
}
