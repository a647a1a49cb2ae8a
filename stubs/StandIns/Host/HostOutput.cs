// Part of the stand-in host: where the game's console output goes (stdout, or a test's buffer).
using System.IO;
using System.Text;

namespace StandIns
{
    public static class HostOutput
    {
        public static TextWriter Writer = System.Console.Out;
        public static readonly StringBuilder Transcript = new StringBuilder();

        public static void Line(string text)
        {
            Transcript.AppendLine(text);
            Writer?.WriteLine(text);
        }
    }
}
