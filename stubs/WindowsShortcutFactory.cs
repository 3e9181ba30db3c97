// Stand-in for WindowsShortcutFactory (writes Windows .lnk shortcut files, not served here), with the members that
// Tools.CreateLinkFile calls: Save writes the values as a Windows shell link in the documented Shell Link binary format
// (MS-SHLLINK): the header, a LinkInfo whose LocalBasePath is the target Path, and the string data.
using System;
using System.IO;
using System.Text;

namespace WindowsShortcutFactory
{
	public sealed class WindowsShortcut
	{
		public string Path { get; set; }
		public string Arguments { get; set; }
		public string Description { get; set; }
		public string IconLocation { get; set; }
		public string WorkingDirectory { get; set; }

		public void Save(string fileName)
		{
			// NAME_STRING, WORKING_DIR, COMMAND_LINE_ARGUMENTS and ICON_LOCATION in the format's order, with their LinkFlags
			string[] strings = { Description, WorkingDirectory, Arguments, IconLocation };
			int[] stringFlags = { 0x04, 0x10, 0x20, 0x40 };
			int linkFlags = 0x02 | 0x80;  // HasLinkInfo, IsUnicode
			for (int i = 0; i < strings.Length; i++)
				if (strings[i] != null)
					linkFlags |= stringFlags[i];
			var target = new FileInfo(Path);
			bool exists = target.Exists;
			byte[] basePath = Encoding.Default.GetBytes(Path + "\0");

			using var writer = new BinaryWriter(File.Create(fileName));
			// ShellLinkHeader: HeaderSize, LinkCLSID, LinkFlags, the target's FileAttributes, CreationTime, AccessTime, WriteTime
			// and FileSize, IconIndex, ShowCommand (SW_SHOWNORMAL), HotKey and the reserved fields
			writer.Write(0x4C);
			writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
			writer.Write(linkFlags);
			writer.Write(exists ? (int)target.Attributes : 0);
			writer.Write(exists ? target.CreationTimeUtc.ToFileTimeUtc() : 0L);
			writer.Write(exists ? target.LastAccessTimeUtc.ToFileTimeUtc() : 0L);
			writer.Write(exists ? target.LastWriteTimeUtc.ToFileTimeUtc() : 0L);
			writer.Write(exists ? (int)target.Length : 0);
			writer.Write(0);
			writer.Write(1);
			writer.Write(new byte[12]);
			// LinkInfo (VolumeIDAndLocalBasePath): LinkInfoSize, LinkInfoHeaderSize, LinkInfoFlags, VolumeIDOffset,
			// LocalBasePathOffset, CommonNetworkRelativeLinkOffset, CommonPathSuffixOffset; a VolumeID (VolumeIDSize,
			// DRIVE_UNKNOWN, DriveSerialNumber, VolumeLabelOffset, empty label), LocalBasePath and an empty CommonPathSuffix
			writer.Write(0x1C + 0x11 + basePath.Length + 1);
			writer.Write(0x1C);
			writer.Write(1);
			writer.Write(0x1C);
			writer.Write(0x1C + 0x11);
			writer.Write(0);
			writer.Write(0x1C + 0x11 + basePath.Length);
			writer.Write(0x11);
			writer.Write(0);
			writer.Write(0);
			writer.Write(0x10);
			writer.Write((byte)0);
			writer.Write(basePath);
			writer.Write((byte)0);
			// StringData: a character count, then the UTF-16LE characters; ExtraData: the TerminalBlock only
			foreach (string s in strings)
				if (s != null)
				{
					writer.Write((ushort)s.Length);
					writer.Write(Encoding.Unicode.GetBytes(s));
				}
			writer.Write(0);
		}
	}
}
