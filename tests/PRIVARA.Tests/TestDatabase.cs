using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Tests;

// A folder of its own for fresh SQLite databases made by the program's Database.CreateSQLiteDB (initial package loaded),
// opened as the primary database of the global settings, as a PRIVARA.xml with one entity opens it.
sealed class TestDatabase : IDisposable
{
	/// <summary>
	/// A static lock and flag, so the package is copied only once per process, whichever test class
	/// asks first.
	/// </summary>
	static readonly object packageLock = new();
	static bool packageInstalled;

	/// <summary>
	/// A new folder per instance, so tests never share database files.
	/// </summary>
	internal string Folder { get; } = Path.Combine(Path.GetTempPath(), "PRIVARA_Tests_" + Guid.NewGuid().ToString("N"));

	internal TestDatabase() => Directory.CreateDirectory(Folder);

	internal Database Open(string name = "test", string entity = "TEST")
	{
		string file = Create(name);
		// The previous settings' database is disposed before the settings are read again. The same
		// settings object is reused when one exists.
		PRIVARAGlobalSettings.The?.Dispose();
		(PRIVARAGlobalSettings.The ?? new PRIVARAGlobalSettings()).FromXML(XMLFile.Parse(
			$"<PRIVARAGlobalSettings><RootDirectory>{Folder}</RootDirectory><Entity name=\"{entity}\"><Database type=\"SQLite\"/><Connection>{file}</Connection></Entity></PRIVARAGlobalSettings>"));
		return PRIVARAGlobalSettings.PrimaryDatabase!;
	}

	// the program reads its initial package <exe>.zip beside its executable: under the test host the built PRIVARA.zip goes there
	internal static void InstallPackage()
	{
		lock (packageLock)
		{
			if (!packageInstalled)
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PRIVARA.zip"), PRIVARAApplication.InitialDatabaseConfiguration, true);
			packageInstalled = true;
		}
	}

	internal string Create(string name)
	{
		InstallPackage();
		string file = Path.Combine(Folder, name + ".sqlite3");
		// Message boxes shown while the database is created are closed so creation does not block.
		TestDialogs.ClosingMessageBoxes(() => Database.CreateSQLiteDB(file));
		return file;
	}

	public void Dispose()
	{
		PRIVARAGlobalSettings.The?.Dispose();
		PRIVARAGlobalSettings.The?.Clear();
		// A folder still in use stays behind without failing the test.
		try { Directory.Delete(Folder, true); } catch (IOException) { }
	}
}
