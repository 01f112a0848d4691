// Stand-in for the Pelberix Bot application, which is a separate program outside this project.
// It only appends to pelberix-bot.log in its working folder the folder it runs from, so a run
// shows that the launcher started it from the version folder with the data root as working folder.
using System;
using System.IO;

static class PelberixBot
{
    static void Main()
    {
        File.AppendAllText("pelberix-bot.log", AppDomain.CurrentDomain.BaseDirectory + "\n");
    }
}
