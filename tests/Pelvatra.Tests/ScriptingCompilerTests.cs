/*
 * Tests of Compiler.Compile, which takes C# source and reference paths and returns assembly bytes
 * or null, with the reason in the out string. A successful compile gives null errors and bytes
 * that load and run. A refused script gives null bytes and a message that starts with the
 * forbidden namespace or type. Syntax errors start with "line N: ".
 */
using System;
using System.Reflection;
using PelvatraScripting;
using Xunit;

namespace Pelvatra.Tests
{
    public class ScriptingCompilerTests
    {
        /// <summary>
        /// Only the core library is referenced, so any other type a compiled script or its injected
        /// code needs stays unresolved.
        /// </summary>
        static readonly string[] Refs = { typeof(object).Assembly.Location };

        [Fact]
        public void Compiles_a_script_that_runs()
        {
            var dll = Compiler.Compile("public static class S { public static int Run() { return 2 + 3; } }", Refs, out var errors);
            Assert.Null(errors);
            // The bytes are loaded and S.Run is invoked statically with no arguments, so 2 + 3
            // comes back as a boxed int 5.
            Assert.Equal(5, Assembly.Load(dll).GetType("S").GetMethod("Run").Invoke(null, null));
        }

        [Fact]
        public void Refuses_the_file_system()
        {
            var dll = Compiler.Compile("public static class S { public static void Run() { System.IO.File.Delete(\"x\"); } }", Refs, out var errors);
            Assert.Null(dll);
            Assert.StartsWith("Not allowed in Pelvatra scripts: System.IO ", errors);
        }

        [Fact]
        public void Refuses_Unsafe()
        {
            // Unsafe's assembly is referenced so the type resolves, and the error checked is the
            // refusal rather than a missing reference.
            string[] refs = { typeof(object).Assembly.Location, typeof(System.Runtime.CompilerServices.Unsafe).Assembly.Location };
            var dll = Compiler.Compile("public static class S { public static int Run(object o) { return System.Runtime.CompilerServices.Unsafe.As<int[]>(o).Length; } }", refs, out var errors);
            Assert.Null(dll);
            Assert.StartsWith("Not allowed in Pelvatra scripts: System.Runtime.CompilerServices.Unsafe ", errors);
        }

        [Fact]
        public void Errors_name_their_line_and_loops_get_the_guard()
        {
            Assert.Null(Compiler.Compile("public static class S {\n  static int x = ;\n}", Refs, out var errors));
            Assert.StartsWith("line 2: ", errors);
            // Without the kit among the references, the guard's Tick() call is what fails, on the loop's line.
            Assert.Null(Compiler.Compile("public static class S {\n  static void Run() {\n    while (true) { }\n  }\n}", Refs, out errors));
            Assert.StartsWith("line 3: ", errors);
            Assert.Contains("RevitParametricFacade", errors);
        }
    }
}
