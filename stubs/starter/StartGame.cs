// Stand-in for the game's starter, "1 - StartGame.exe" of the sample client: the game itself is not
// rebuilt. It appends to starter-log.txt in its working folder the time it started and the
// LauncherOption.if lines it found, then exits.
using System;
using System.IO;

public static class StartGame {
	public static void Main(){
		string options=File.Exists("LauncherOption.if")?File.ReadAllText("LauncherOption.if"):"(no LauncherOption.if)"+Environment.NewLine;
		File.AppendAllText("starter-log.txt","started "+DateTime.UtcNow.ToString("O")+Environment.NewLine+options);
	}
}
