/*
 * Parses one registry entry of a manifest and writes it to the registry. The constructor reads the
 * attributes case-insensitively. Apply splits the key at its first backslash into a hive and a
 * subkey path.
 */
using System;
using System.Xml;
using Microsoft.Win32;

namespace Upgrader2
{
	/// <summary>
	/// One registry value of an upgrade manifest, such as
	/// &lt;entry key="HKEY_LOCAL_MACHINE\Software\App" name="Setting" type="DWord"&gt;1&lt;/entry&gt;.
	/// </summary>
	public class RegistryItem
	{
		public string Key { get; set; }
		public string Name { get; set; }
		public RegistryValueKind Kind { get; set; }
		public string Value { get; set; }

		public RegistryItem (string xml)
		{
			var doc = new XmlDocument ();
			doc.LoadXml (xml);

			// String is the kind used when there is no type attribute; an unknown type name makes
			// Enum.Parse throw.
			Kind = RegistryValueKind.String;
			foreach (XmlAttribute att in doc.DocumentElement.Attributes) {
				if (att.Name.Equals ("key", StringComparison.OrdinalIgnoreCase))
					Key = att.Value;
				if (att.Name.Equals ("name", StringComparison.OrdinalIgnoreCase))
					Name = att.Value;
				if (att.Name.Equals ("type", StringComparison.OrdinalIgnoreCase))
					Kind = (RegistryValueKind)Enum.Parse (typeof(RegistryValueKind), att.Value, true);
			}
			// The value is kept as text. SetValue converts it to the kind, so "42" with DWord is
			// stored as the int 42, and text that is not a number fails there.
			Value = doc.DocumentElement.InnerText;
			if (string.IsNullOrEmpty (Key))
				throw new Exception ("Registry entry " + Name + " has no Key");
		}

		/// <summary>
		/// Opens or creates the key, sets the value and returns the open key.
		/// </summary>
		public RegistryKey Apply ()
		{
			int split = Key.IndexOf ('\\');
			string hive = split < 0 ? Key : Key.Substring (0, split);
			RegistryKey root;
			switch (hive.ToUpperInvariant ()) {
			case "HKEY_LOCAL_MACHINE":
				root = Registry.LocalMachine;
				break;
			case "HKEY_CURRENT_USER":
				root = Registry.CurrentUser;
				break;
			case "HKEY_CLASSES_ROOT":
				root = Registry.ClassesRoot;
				break;
			case "HKEY_USERS":
				root = Registry.Users;
				break;
			default:
				throw new Exception ("Unknown registry hive in " + Key);
			}
			// For "HKEY_CURRENT_USER\Software\App" the hive is HKEY_CURRENT_USER and the subkey is
			// Software\App. A key with no backslash sets the value on the hive itself.
			RegistryKey key = split < 0 ? root : root.CreateSubKey (Key.Substring (split + 1));

			key.SetValue (Name, Value, Kind);
			// The key is returned open, so closing it is left to the caller.
			return key;
		}
	}
}
