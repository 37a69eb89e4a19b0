// Stand-in for ESManager, the program that VersionChecker updates and starts.
// Records the arguments it was started with, one start a line, in ESManager.args of its working folder.
using System.IO;

class ESManager
{
    static void Main(string[] args)
    {
        File.AppendAllText("ESManager.args", string.Join(" ", args) + "\n");
    }
}
