// The start of the program: the host builds the campus scene and takes one typed command a line
// from standard input (Host.Usage lists them) until quit or the end of input.
using System;
using System.IO;

public static class Program
{
    public static void Main()
    {
        string dataPath = Environment.GetEnvironmentVariable("CAMPUS_DATA_PATH")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "campus");
        using var host = new Host(dataPath);
        Console.WriteLine(Host.Usage);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            try
            {
                if (!host.Execute(line)) break;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is FormatException || exception is NullReferenceException)
            {
                Console.WriteLine("cannot do that: " + exception.Message);
            }
        }
    }
}
