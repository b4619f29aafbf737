// Stand-in for the game client: appends its working folder and arguments to cliente.log beside
// it, and exits.
using System;
using System.IO;

internal static class Client
{
    private static void Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cliente.log"),
            Environment.CurrentDirectory + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
