/*
 * Loads a .NET assembly through reflection and writes a C# stub file for each public or
 * nested-public type under an output directory, with one folder per namespace segment. Main checks
 * the arguments, creates the output directory, loads the assembly and collects its types,
 * returning one of the NETREFL_ codes at the first step that fails. WriteClass picks the path and
 * file, and ReflectClass builds the body from the constructor, method, field, property and event
 * sections, each of which returns an empty string when it has nothing to list. Type names in every
 * section go through CanonicalTypeName, which maps built-in types to C# keywords and chooses full
 * or short names by comparing namespaces with the type being written. Member bodies are left as
 * empty braces.
 */
using System;
using System.Reflection;
using System.IO;


public class Reflector
{
    /// <summary>
    /// Shown in the startup banner and written into the header of every generated file.
    /// </summary>
    private static string sVersion = "v1.02";
    private static string help =
@"
Usage:
	reflector <.NET dll or exe file> <project output directory>
";

	/// <summary>
	/// Exit codes returned by Main. NETREFL_LOAD_ASSEM_FAIL is also returned when an argument is
	/// missing.
	/// </summary>
	const int NETREFL_OK = 1000;
	const int NETREFL_CREATE_DIR_FAIL = 1001;
	const int NETREFL_LOAD_ASSEM_FAIL = 1002;
	const int NETREFL_UNKNOWN_FAIL = 1003;
	const int NETREFL_LOAD_ASSEM_FILELOAD = 1004;

	public static int Main(string[] args)
	{
		Assembly target = null;


		Console.WriteLine(".NET Reflector Utility " + sVersion + "\n" +
		                  "Copyright (c) 2014-2016 by Example Tools, Inc.\n" +
		                  "This utility is provided as a part of Code Atlas (tm).\n" +
		                  "www.codeatlas.example");
							 
		string targetPath, outputDir;
		try
		{
			// args[0] is the assembly path and args[1] the output directory. A missing argument
			// throws IndexOutOfRangeException, which prints the usage text.
			outputDir = args[1];
			targetPath = args[0];
		}
		catch
		{
			Console.WriteLine(help);
			return NETREFL_LOAD_ASSEM_FAIL;
		}

		try
		{
			// The output directory is created up front. If creation fails, the tool exits before
			// any assembly is loaded.
			Directory.CreateDirectory(outputDir);
		}
		catch(Exception e)
		{
			Console.WriteLine("Could not create directory: " + outputDir + "\r\n" + e);
            return NETREFL_CREATE_DIR_FAIL;
		}

		try
		{
            // LoadFrom resolves the assembly's dependencies relative to the assembly's own folder.
            target = Assembly.LoadFrom(targetPath);
		}
		catch (System.IO.FileLoadException e)
		{
			Console.WriteLine("Assembly.LoadFrom failed (Is file blocked?): " + e);
			return NETREFL_LOAD_ASSEM_FILELOAD;
		}
		catch (BadImageFormatException e)
		{
			Console.WriteLine("Binary does't contain an assembly, 32/64 bit mismatch, or other format error: " + e);
			return NETREFL_LOAD_ASSEM_FAIL;
		}
		catch(Exception e)
		{
            Console.WriteLine("Could not load assembly " + targetPath + "\r\n" + e);
			return NETREFL_LOAD_ASSEM_FAIL;
		}

        Type[] types;

		try
		{
			// GetTypes returns every type in the assembly, not only public ones; the loop below
			// does the filtering.
			types = target.GetTypes();
		}
        catch (ReflectionTypeLoadException rtle)
        {
            // The exception's Types array holds the types that did load, with null in the slots
            // that failed. Processing goes on with that partial list, which is why the loop checks
            // for null.
            types = rtle.Types;

            Console.WriteLine("Error: Some types could not be loaded: " + rtle);
        }
        catch (Exception e)
        {
            Console.WriteLine("Unknown error: " + e);
            return NETREFL_UNKNOWN_FAIL;
        }

		try
		{
            // An exception from any one WriteClass call ends the whole loop with
            // NETREFL_UNKNOWN_FAIL. Files already written stay on disk.
            foreach (Type t in types)
            {
                // IsPublic is true only for top-level types, so IsNestedPublic is needed to
                // include public nested types.
                if (t != null && (t.IsPublic || t.IsNestedPublic))
                {
                    Console.Out.Write("\t" + t.FullName + "\r\n");
                    WriteClass(t, outputDir);
                }
            }
		}
		catch (Exception e)
		{
            Console.WriteLine("Unknown error: " + e);
            return NETREFL_UNKNOWN_FAIL;
		}

        return NETREFL_OK;
	}

	/// <summary>
	/// Turns '+' into '.' and then replaces each character reported by Path.GetInvalidPathChars
	/// with '_'. For example, "Outer+Inner" becomes "Outer.Inner".
	/// </summary>
	private static string ToLegalFileName(string str)
	{
        String retval = String.Copy(str);

		retval = retval.Replace('+', '.');

        char c;
		char[] invalids = Path.GetInvalidPathChars();

		for (int i = 0; i < invalids.Length; i++)
		{
			c = invalids[i];
			retval = retval.Replace(c, '_');
		}

        return retval;
	}

    /// <summary>
    /// Splits a full type name at every '.', so "A.B.Outer+Inner" gives "A", "B" and "Outer+Inner".
    /// </summary>
    private static string[] ClassNameParts(string classname)
    {
        char[] chars = { '.' };

        return classname.Split(chars);
    }

    /// <summary>
    /// Produces the inheritance clause. A base class other than Object comes first, then every
    /// interface, including those inherited from the base.
    /// </summary>
    private static string ReflectParents(Type t)
    {
        string retval = "";

        Type[] interfaces = t.GetInterfaces();
        Type btype = t.BaseType;
        bool first = true;

        // Object is left out because every class derives from it. Interfaces have a null BaseType,
        // so they get no base entry.
        if ((null != btype) && (typeof(Object) != btype))
        {
            retval = retval + " : " + CanonicalTypeName(btype, t);
            first = false;
        }

        foreach (Type i in interfaces)
        {
            // The first entry written, whether the base or an interface, opens the clause with " :
            // ", and every later one is joined with ", ".
            if (first)
            {
                retval = retval + " : " + CanonicalTypeName(i, t);
                first = false;
            }
            else
            {
                retval = retval + ", " + CanonicalTypeName(i, t);
            }
        }

        return retval;
    }


    public static void WriteClass(Type t, string basepath)
    {
        string fullname = basepath;
		string basename = t.FullName;

        string[] classparts = ClassNameParts(basename);

        // Every part except the last becomes a nested folder. With basepath "out" and type
        // "A.B.C", this creates out/A and out/A/B, and the file is out/A/B/C.cs.
        for (int i = 0; i < classparts.Length - 1; i++)
        {
            fullname = fullname + Path.DirectorySeparatorChar + classparts[i];

			if (! Directory.Exists(fullname))
			{
				Directory.CreateDirectory(fullname);
			}
        }

		// Nested types have no '.' in FullName, so "A.Outer+Inner" becomes Outer.Inner.cs in folder A.
		// Generic names keep their backtick arity, as in List`1.cs.
		fullname = fullname + Path.DirectorySeparatorChar + ToLegalFileName(classparts[classparts.Length-1]) + ".cs";

        // CreateText replaces any existing file of the same name, so two types that map to the
        // same path leave only the one written last.
        StreamWriter f = File.CreateText(fullname);

        // The finally block closes the file even when ReflectClass throws, and the exception still
        // reaches Main's loop.
        try
        {
            f.Write("// Generated by Code Atlas .NET reflector " + sVersion + "\r\n\r\n");

            // Types with no namespace are written without a namespace block.
            if (t.Namespace != null) f.Write("namespace " + t.Namespace + " {\r\n");
            f.Write(ReflectClass(t));
            if (t.Namespace != null) f.Write("}\r\n");
        }
        finally
        {
            f.Close();
        }
    }

    /// <summary>
    /// Every type that is not an interface is declared "public class", including structs, enums and
    /// delegates. The sections always follow the same order: constructors, methods, fields,
    /// properties and events.
    /// </summary>
    public static string ReflectClass(Type t)
    {
        string retval = "";

        if (t.IsInterface)
        {
            retval = "public interface";
        }
        else
        {
            retval = "public class";
        }

        retval = retval + " " + GenericName(t) + ReflectParents(t) + "\r\n{\r\n";

        retval += ReflectCtors(t);
        retval += ReflectMethods(t);
        retval += ReflectFields(t);
        retval += ReflectProperties(t);
        retval += ReflectEvents(t);

        retval += "}\r\n\r\n";

        return retval;
    }

    private static string ReflectSignature(Type t, MethodBase m)
    {
        bool first = true;
        string retval = "(";

        foreach (ParameterInfo p in m.GetParameters())
        {
            if (!first)	retval += ", ";

            first = false;

            // An out parameter's type is also by-ref, so checking IsOut first keeps it from
            // getting "ref" as well.
            if (p.IsOut) retval += "out ";
            else if (p.ParameterType.IsByRef) retval += "ref ";

            // Generic parameters are written through ParameterInfo.ToString, which already
            // includes the type and the name. A by-ref type is written as its element type, after
            // "out" or "ref".
            if (p.ParameterType.IsGenericParameter)
            {
                retval += p.ToString();
            }
            else
            {
                // For "ref int x" the parameter type is Int32&, and its element type Int32 is
                // written as "int".
                Type ptype = p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType;

                retval = retval + CanonicalTypeName(ptype, t) + " " + p.Name;
            }
        }

        retval += ")";

        return retval;
    }

	/// <summary>
	/// Cuts the arity tag from a metadata name, for example "List`1" becomes "List". Names with no
	/// backtick come back unchanged.
	/// </summary>
	private static string StripGenericTag(string s)
	{
		int i = s.IndexOf('`');

		if (i > -1) return s.Substring(0, i);
		else return s;
	}
	

    private static string ReflectCtors(Type t)
    {
        string retval = "";

        // GetConstructors with no arguments returns only public instance constructors. The name
        // comes from CanonicalMethodName, which uses the type name in place of ".ctor".
        foreach (ConstructorInfo ctor in t.GetConstructors())
        {
            if (ctor.IsPublic)
            {
                retval = retval + "\tpublic " + CanonicalMethodName(ctor, t);
                retval += ReflectSignature(t, ctor);
                retval += " {}\r\n";
            }
        }

        if ( ! retval.Equals("") )
            retval = "\r\n\t// Constructors\r\n" + retval;

        return retval;
    }

    private static string ReflectMethods(Type t)
    {
        string retval = "";

        // GetMethods returns public instance and static methods, including inherited ones, so
        // members from base classes such as ToString also appear in the stub.
        foreach (MethodInfo m in t.GetMethods())
        {
            // Records where this method's text begins, so the catch block can cut off a partly
            // written line.
            int start = retval.Length;

            try
            {
                // Drops property and event accessors by name prefix. Any ordinary method whose
                // name starts with one of these prefixes is dropped as well.
                if (!m.Name.StartsWith("get_") &&
                    !m.Name.StartsWith("set_") &&
                    !m.Name.StartsWith("add_") &&
                    !m.Name.StartsWith("remove_"))
                {
                    if (m.IsPublic && (m.MemberType != MemberTypes.Property))
                    {
                        retval = retval + "\tpublic ";

                        if (m.IsAbstract) retval = retval + "abstract ";

                        // Abstract methods are virtual too, but take only "abstract".
                        if (m.IsVirtual && !m.IsAbstract) retval = retval + "virtual ";

                        if (m.IsStatic) retval = retval + "static ";

                        retval = retval + CanonicalTypeName(m.ReturnType, t) + " " + CanonicalMethodName(m, t);
                        retval += ReflectSignature(t, m);
                        retval += " {}\r\n";
                    }
                }
            }
            catch(Exception e)
            {
                // If reflecting one method fails, the part of its line written so far is dropped,
                // the error is written as a block comment on its own lines and the loop continues.
                retval = retval.Substring(0, start) + "\t/* whoops on " + m.Name + " " + e + " */\r\n";
            }
        }

        if ( ! retval.Equals("") )
            retval = "\r\n\t// Methods\r\n" + retval;

        return retval;
    }

    private static string ReflectFields(Type t)
    {
        string retval = "";

        // GetFields returns public instance and static fields. Each one is written as a plain
        // "public Type name;" with no static, readonly or const modifier.
        foreach (FieldInfo f in t.GetFields())
        {
            retval = retval +
                     "\tpublic " +
                     CanonicalTypeName(f.FieldType, t) +
                     " " +
                     f.Name +
                     ";\r\n";

        }

        if ( ! retval.Equals("") )
            retval = "\r\n\t// Fields\r\n" + retval;

        return retval;
    }

    public static string ReflectProperties(Type t)
    {
        string retval = "";

        foreach (PropertyInfo p in t.GetProperties())
        {
            string typename = CanonicalTypeName(p.PropertyType, t);

            retval = retval +
                     "\tpublic " +
                     typename +
                     " " +
                     p.Name +
                     " {";

            // The accessors follow CanRead and CanWrite, so a read-only Count property becomes
            // "public int Count { get{} }".
            if (p.CanRead) retval += " get{}";
            if (p.CanWrite) retval += " set{}";

            retval += " }\r\n";
        }

        if ( ! retval.Equals("") )
            retval = "\r\n\t// Properties\r\n" + retval;

        return retval;
    }

    public static string ReflectEvents(Type t)
    {
        string retval = "";

        foreach (EventInfo e in t.GetEvents())
        {
            // The event text comes from EventInfo.ToString and does not go through
            // CanonicalTypeName, so its handler type is not shortened.
            retval = retval +
                     "\tpublic event " +
                     e.ToString() + ";\r\n";
        }

        if ( ! retval.Equals("") )
            retval = "\r\n\t// Events\r\n" + retval;

        return retval;
    }

	public static bool SameNameSpace(Type a, Type b)
	{
		// Two types with no namespace both return null here, so they count as being in the same
		// namespace.
		return (a.Namespace == b.Namespace);
	}

	/// <summary>
	/// For "Dictionary`2" with arguments string and int, this produces
	/// "Dictionary&lt;string,int&gt;". For an open definition the arguments are the type
	/// parameters, which gives "Dictionary&lt;TKey,TValue&gt;".
	/// </summary>
	public static string GenericName(Type t)
	{
		string retval = t.Name;
		bool first = true;

		if (t.IsGenericType)
		{
			retval = StripGenericTag(retval);

			retval += "<";

			foreach (Type tt in t.GetGenericArguments())
			{
				if (!first)
					retval += ",";

				first = false;

				// Each argument goes through CanonicalTypeName, so arguments that are themselves
				// generic are expanded recursively.
				retval += CanonicalTypeName(tt, t);
			}

			retval += ">";
		}


		return retval;

	}

	// Return the "simple" name of constructors and generic methods.
	// Strip off the generic argument tag, and append explicit generic arguments
	public static string CanonicalMethodName(MethodBase m, Type t)
	{
		// A constructor's metadata name is ".ctor", so the declaring type's name is used without
		// its arity tag.
		if (m.IsConstructor)
		{
			return StripGenericTag(t.Name);
		}

		string retval = m.Name;

		if (m.IsGenericMethod)
		{
			retval = StripGenericTag(retval) + "<";
			bool first = true;

			foreach (Type tt in m.GetGenericArguments())
			{
				// The generic arguments share one pair of angle brackets, as in "M<T,U>", and only
				// the short names are used.
				if (!first)
					retval += ",";

				first = false;

				retval += tt.Name;
			}

			retval += ">";
		}

		return retval;
	}

    public static string CanonicalTypeName(Type t, Type parent)
    {
        // Entries alternate between a Type and its C# keyword, and the loop below steps by two.
        // Matching uses exact Type identity, so only the listed array types get a keyword here.
        object [] friendlynames = {
                                      typeof (string), "string",
                                      typeof (string[]), "string[]",
                                      typeof (bool), "bool",
                                      typeof (bool[]), "bool[]",
                                      typeof (int), "int",
                                      typeof (int[]), "int[]",
                                      typeof (decimal), "decimal",
                                      typeof (decimal[]), "decimal[]",
                                      typeof (float), "float",
                                      typeof (float[]), "float[]",
                                      typeof (double), "double",
                                      typeof (double[]), "double[]",
                                      typeof (short), "short",
                                      typeof (short[]), "short[]",
                                      typeof (char), "char",
                                      typeof (char[]), "char[]",
                                      typeof (byte), "byte",
                                      typeof (byte[]), "byte[]",
                                      typeof (void), "void",
                                      typeof (void *), "void*",
                                      typeof (long), "long",
                                      typeof (long[]), "long[]",
                                      typeof (uint), "uint",
                                      typeof (uint[]), "uint[]",
                                      typeof (ushort), "ushort",
                                      typeof (ushort[]), "ushort[]",
                                      typeof (ulong), "ulong",
                                      typeof (ulong[]), "ulong[]",
                                      typeof (object), "object",
                                      typeof (object[]), "object[]",
                                      typeof (Type), "Type",
                                      typeof (Type[]), "Type[]"
                                  };

        for (int i = 0 ; i < friendlynames.Length ; i += 2)
        {
            if (t == (Type)friendlynames[i])
            {
                return friendlynames[i + 1].ToString() ;
            }
        }

		string retval;

        if (t.IsArray)
        {
            // Arrays not in the table recurse on the element type. For example, int[][] has the
            // element int[], which the table turns into "int[]", so the result is "int[][]".
            retval = CanonicalTypeName(t.GetElementType(), parent) + "[]";
        }
		else if (t.IsGenericType)
		{
			retval = GenericName(t);
		}
        else
        {
            // The full name is used only when it exists and the namespaces differ. With a parent
            // in namespace A, type B.Foo is written "B.Foo", while A.Foo is written "Foo". Generic
            // parameters have a null FullName, so they keep their short name.
            if ((null != t.FullName) && (! SameNameSpace(parent, t)))
            {
                retval = t.FullName;
            }
            else
            {
                retval = t.Name;
            }
            // Nested types use '+' in metadata, so "B.Outer+Inner" is written as "B.Outer.Inner".
            retval = retval.Replace('+', '.');
        }

        return retval;
    }
}
