// Stand-in for the game that Play starts: it records in launched.txt, in its working folder, that it was started
// and with which arguments, and exits.
System.IO.File.WriteAllText("launched.txt", string.Join(" ", args));
