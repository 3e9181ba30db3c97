// Stand-in for WindowsShortcutFactory (writes Windows .lnk shortcut files, not served here).
// .lnk files mean nothing on this host: Save keeps the values and writes no file.
namespace WindowsShortcutFactory
{
	public sealed class WindowsShortcut
	{
		public string Path { get; set; }
		public string Arguments { get; set; }
		public string Description { get; set; }
		public string IconLocation { get; set; }
		public string WorkingDirectory { get; set; }

		public void Save(string fileName) { }
	}
}
