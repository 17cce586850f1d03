/*
 * Tests exercise Reflector.Main, which takes an assembly path and an output folder and writes
 * outline C# source files, and also Reflector.CanonicalTypeName. The Sample namespace is compiled
 * into this test assembly, so typeof(Shape).Assembly.Location points Main at those types. Run
 * swaps Console.Out around each Main call, so each test can check both the returned code and the
 * printed text. Each test deletes the temporary files and folders it made once its assertions have
 * run.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using ReflectorTests.Sample;
using Xunit;

namespace ReflectorTests.Sample
{
    /// <summary>
    /// Shape implements Draw explicitly, and the first test expects IShape.cs to show it as "public
    /// abstract void Draw() {}".
    /// </summary>
    public interface IShape { double Area { get; } void Draw(); }

    /// <summary>
    /// Each member kind here (constructor, field, property, event, ref and out parameters, generic
    /// method, nested class) has a matching expected line in the first test, so changing a
    /// signature means changing that assertion.
    /// </summary>
    public class Shape : IShape
    {
        public Shape(string name, int sides) {}
        public int Sides;
        public double Area { get { return 0; } }
        public event EventHandler Changed { add {} remove {} }
        public void Scale(double factor) {}
        public void Move(ref int x, out double y) { y = 0; }
        public void Put<U, V>(U key, V value) {}
        void IShape.Draw() {}

        /// <summary>
        /// A nested type is expected in its own file, named with the outer type first:
        /// Shape.Corner.cs.
        /// </summary>
        public class Corner {}
    }

    /// <summary>
    /// The expected file name Box`1.cs uses the runtime type name with its generic arity, and its
    /// header is expected to list IShape, which comes only through Shape.
    /// </summary>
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
        /// <summary>
        /// Only a name is produced and nothing is created, so a path from here does not yet exist.
        /// </summary>
        static string NewTempPath()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        /// <summary>
        /// Console.Out is restored in finally even if Main throws, so a failure cannot leave later
        /// tests writing into this StringWriter.
        /// </summary>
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
        public void WritesOneOutlineFilePerPublicTypeInNamespaceFolders()
        {
            string output = NewTempPath();
            string console;

            // The tests expect 1000 from Main when outlines are written.
            Assert.Equal(1000, Run(out console, typeof(Shape).Assembly.Location, output));

            // Namespace segments become nested folders, so ReflectorTests.Sample maps to
            // ReflectorTests/Sample.
            string folder = Path.Combine(output, "ReflectorTests", "Sample");
            string shape = File.ReadAllText(Path.Combine(folder, "Shape.cs"));
            Assert.Contains("namespace ReflectorTests.Sample {", shape);
            Assert.Contains("public class Shape : IShape\r\n{", shape);
            Assert.Contains("\tpublic Shape(string name, int sides) {}", shape);
            Assert.Contains("\tpublic void Scale(double factor) {}", shape);
            Assert.Contains("\tpublic void Move(ref int x, out double y) {}", shape);
            Assert.Contains("\tpublic void Put<U,V>(U key, V value) {}", shape);
            Assert.Contains("\tpublic int Sides;", shape);
            Assert.Contains("\tpublic double Area { get{} }", shape);
            Assert.Contains("\tpublic event System.EventHandler Changed;", shape);
            string ishape = File.ReadAllText(Path.Combine(folder, "IShape.cs"));
            Assert.Contains("public interface IShape", ishape);
            Assert.Contains("\tpublic abstract void Draw() {}", ishape);
            Assert.Contains("public class Corner", File.ReadAllText(Path.Combine(folder, "Shape.Corner.cs")));
            Assert.Contains("public class Box<T> : Shape, IShape", File.ReadAllText(Path.Combine(folder, "Box`1.cs")));

            Directory.Delete(output, true);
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
            // GetTempFileName creates a real file, so that path cannot also be made into the
            // output directory.
            string file = Path.GetTempFileName();
            string console;

            Assert.Equal(1001, Run(out console, typeof(Shape).Assembly.Location, file));
            Assert.Contains("Could not create directory: " + file, console);
            // With no sample namespace in the console text, the test checks that nothing about the
            // assembly's types was printed.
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

            // The same code, 1002, is expected here as for a missing argument.
            Assert.Equal(1002, Run(out console, file, output));
            Assert.Contains("Binary does't contain an assembly", console);

            // This path is never created, so loading it must fail.
            Assert.Equal(1002, Run(out console, NewTempPath() + ".dll", output));
            Assert.Contains("Could not load assembly", console);

            File.Delete(file);
            Directory.Delete(output, true);
        }

        [Fact]
        public void ReportsTypesThatFailToLoadAndWritesTheRest()
        {
            // Target is compiled against Dependency, which is then deleted, so Lost's base type
            // cannot resolve while Kept still loads and Main still returns 1000.
            string folder = NewTempPath();
            Directory.CreateDirectory(folder);
            string dependency = Path.Combine(folder, "Dependency.dll");
            string target = Path.Combine(folder, "Target.dll");
            Compile(dependency, "namespace Dep { public class Base {} }");
            Compile(target, "namespace T { public class Kept {} public class Lost : Dep.Base {} }", dependency);
            File.Delete(dependency);
            string output = Path.Combine(folder, "out");
            string console;

            Assert.Equal(1000, Run(out console, target, output));
            Assert.Contains("Error: Some types could not be loaded", console);
            Assert.True(File.Exists(Path.Combine(output, "T", "Kept.cs")));
            Assert.False(File.Exists(Path.Combine(output, "T", "Lost.cs")));

            Directory.Delete(folder, true);
        }

        static void Compile(string path, string source, params string[] references)
        {
            // The constructor sets both the referenced assemblies and the output file; a compile
            // error fails the test at the next assertion.
            CompilerParameters options = new CompilerParameters(references, path);
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.False(results.Errors.HasErrors);
        }

        [Fact]
        public void WritesTypeNamesAsKeywordsShortNamesOrFullNames()
        {
            // The second argument is the context type: IShape comes out short beside Shape, but
            // Corner gets its full name when the context is string.
            Assert.Equal("int", Reflector.CanonicalTypeName(typeof(int), typeof(Shape)));
            Assert.Equal("string[][]", Reflector.CanonicalTypeName(typeof(string[][]), typeof(Shape)));
            Assert.Equal("IShape", Reflector.CanonicalTypeName(typeof(IShape), typeof(Shape)));
            Assert.Equal("System.Text.StringBuilder", Reflector.CanonicalTypeName(typeof(System.Text.StringBuilder), typeof(Shape)));
            Assert.Equal("ReflectorTests.Sample.Shape.Corner", Reflector.CanonicalTypeName(typeof(Shape.Corner), typeof(string)));
        }
    }
}
