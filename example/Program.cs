// Serves one request of the example site and prints the response:
//   mono example/bin/Example.exe "Default.aspx?list=Links&menu=List" [urlencoded form data for a POST]
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example.exe \"Page.aspx?query\" [form data]");
                return 2;
            }
            string binDir = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));
            Host host = Host.Create(Path.GetDirectoryName(binDir));
            Console.Write(host.Process(args[0], args.Length > 1 ? args[1] : null));
            return 0;
        }
    }
}
