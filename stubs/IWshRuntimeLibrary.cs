// Stand-in for the Windows Script Host Object Model (a COM library of Windows), built only off
// Windows, with just the members MainWindow.CreateDesktopShortcut calls. Save writes a small text
// file at the shortcut's path that names its target, in place of a real .lnk.
using System.IO;

namespace IWshRuntimeLibrary {
	public interface IWshShortcut {
		string Arguments { get; set; }
		string TargetPath { get; set; }
		int WindowStyle { get; set; }
		string Description { get; set; }
		string WorkingDirectory { get; set; }
		void Save();
	}

	public class WshShell {
		public object CreateShortcut(string pathLink) {
			return new Shortcut(pathLink);
		}

		class Shortcut : IWshShortcut {
			readonly string path;
			public Shortcut(string pathLink) { path = pathLink; }
			public string Arguments { get; set; }
			public string TargetPath { get; set; }
			public int WindowStyle { get; set; }
			public string Description { get; set; }
			public string WorkingDirectory { get; set; }
			public void Save() {
				File.WriteAllText(path, "Target=" + TargetPath + "\nArguments=" + Arguments + "\nWorkingDirectory=" + WorkingDirectory + "\n");
			}
		}
	}
}
