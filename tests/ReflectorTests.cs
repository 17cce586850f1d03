using System;
using System.IO;
using ReflectorTests.Sample;
using Xunit;

namespace ReflectorTests.Sample
{
    public interface IShape { double Area { get; } }

    public class Shape : IShape
    {
        public Shape(string name, int sides) {}
        public int Sides;
        public double Area { get { return 0; } }
        public event EventHandler Changed { add {} remove {} }
        public void Scale(double factor) {}

        public class Corner {}
    }

    public class Box<T> : Shape
    {
        public Box() : base("box", 4) {}
    }
}

namespace ReflectorTests
{
    // Main writes to the console, so these tests share one class and run one at a time.
    public class ReflectorTests
    {
        static string NewTempPath()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        static int Run(out string console, params string[] args)
        {
            TextWriter saved = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                return Reflector.Main(args);
            }
            finally
            {
                Console.SetOut(saved);
                console = captured.ToString();
            }
        }

        [Fact]
        public void PrintsUsageWhenAnArgumentIsMissing()
        {
            string console;

            Assert.Equal(1002, Run(out console, typeof(Shape).Assembly.Location));
            Assert.Contains("reflector <.NET dll or exe file> <project output directory>", console);
        }

        [Fact]
        public void ReportsAnOutputFolderThatCannotBeMadeBeforeLoading()
        {
            string file = Path.GetTempFileName();
            string console;

            Assert.Equal(1001, Run(out console, typeof(Shape).Assembly.Location, file));
            Assert.Contains("Could not create directory: " + file, console);
            Assert.DoesNotContain("ReflectorTests.Sample", console);

            File.Delete(file);
        }

        [Fact]
        public void ReportsAFileThatIsNoAssemblyOrIsMissing()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "no assembly");
            string output = NewTempPath();
            string console;

            Assert.Equal(1002, Run(out console, file, output));
            Assert.Contains("Binary does't contain an assembly", console);

            Assert.Equal(1002, Run(out console, NewTempPath() + ".dll", output));
            Assert.Contains("Could not load assembly", console);

            File.Delete(file);
            Directory.Delete(output, true);
        }
    }
}
