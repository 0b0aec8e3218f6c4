namespace SCP939.Example
{
    public static class Program
    {
        // Starts the level and runs the commands on standard input, one a line.
        public static void Main() => new Level().Run(System.Console.In);
    }
}
