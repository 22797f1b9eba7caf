// Stand-in for the game client Game/Main.exe, which can't be had here: it records where and how it was started, then ends.
File.AppendAllText("started.log", Environment.CurrentDirectory + " " + string.Join(" ", args) + Environment.NewLine);
