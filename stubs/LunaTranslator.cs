// Stand-in for the translator that the installer launches: records each start as a line in started.txt beside itself.
class LunaTranslator{static void Main(){System.IO.File.AppendAllText(System.AppDomain.CurrentDomain.BaseDirectory+"started.txt",System.Environment.CurrentDirectory+"\n");}}
