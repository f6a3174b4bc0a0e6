/*
 * Turns script source into an in-memory assembly image, or returns null and fills `errors`. The
 * source is parsed and rewritten by LoopGuard so that loop bodies and gotos first call a kit Tick
 * method. It is then compiled against the given reference files. Forbidden walks the rewritten
 * tree with the semantic model and rejects the script if anything resolves into a listed type or
 * namespace, or if unsafe syntax appears. Only after that check passes is the assembly emitted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PelvatraScripting
{
    public static class Compiler
    {
        // Namespaces/types a script must not touch: no file system, network,
        // processes, reflection or threads.
        private static readonly string[] BadNamespaces = new[] {
            "System.IO", "System.Net", "System.Diagnostics", "System.Reflection",
            "System.Runtime.InteropServices", "System.Runtime.Loader", "System.Threading",
            "Microsoft.Win32", "System.Security", "System.Web", "System.Windows.Forms",
            "System.Runtime.CompilerServices.Unsafe" };
        /// <summary>
        /// Matched exactly against a type's original-definition display name, and against each type
        /// that contains it, so nested types of a listed type are caught too.
        /// </summary>
        private static readonly string[] BadTypes = new[] {
            "System.Type", "System.Activator", "System.AppDomain", "System.Environment",
            "System.GC", "System.Console", "System.Runtime.CompilerServices.RuntimeHelpers",
            "System.Delegate", "System.MulticastDelegate", "System.Runtime.CompilerServices.Unsafe" };

        // Tells whether a symbol is forbidden; `what` names the offending construct.
        private static bool Bad(ISymbol s, out string what)
        {
            what = null;
            if (s == null) return false;
            var named = s as INamedTypeSymbol ?? s.ContainingType;
            for (var t = named; t != null; t = t.ContainingType)
            {
                var full = t.OriginalDefinition.ToDisplayString();
                foreach (var b in BadTypes) if (full == b) { what = full; return true; }
            }
            // Takes the symbol itself if it is a namespace, else the namespace of the type found
            // above. For example, System.IO.File gives "System.IO", which is rejected, and
            // "System.Threading.Tasks" is caught by the "System.Threading." prefix test.
            var ns = (s as INamespaceSymbol) ?? (named != null ? named.ContainingNamespace : s.ContainingNamespace);
            var nsName = ns?.ToDisplayString() ?? "";
            foreach (var b in BadNamespaces) if (nsName == b || nsName.StartsWith(b + ".")) { what = nsName; return true; }
            // GetType(name) reflection; parameterless GetType() is allowed
            if (s is IMethodSymbol m && s.Name == "GetType" && m.Parameters.Length > 0) { what = "GetType(name)"; return true; }
            return false;
        }

        /// <summary>
        /// Returns the description of the first offending construct in tree order, or null when
        /// none is found.
        /// </summary>
        private static string Forbidden(CSharpCompilation comp, SyntaxTree tree)
        {
            var model = comp.GetSemanticModel(tree);
            foreach (var node in tree.GetRoot().DescendantNodes())
            {
                if (node is UsingDirectiveSyntax) continue; // a using alone isn't a use
                if (node is NameSyntax || node is MemberAccessExpressionSyntax ||
                    node is InvocationExpressionSyntax || node is ObjectCreationExpressionSyntax)
                {
                    // Besides the bound symbol, candidate symbols are checked as well, so a call
                    // that fails overload resolution is still judged by what it could have meant.
                    var info = model.GetSymbolInfo(node);
                    if (Bad(info.Symbol, out var w)) return w;
                    foreach (var c in info.CandidateSymbols) if (Bad(c, out var w2)) return w2;
                    if (node is ExpressionSyntax)
                    {
                        // The expression's own type is also checked, which catches a value of a
                        // listed type even when the member used to obtain it is itself allowed.
                        var ti = model.GetTypeInfo(node);
                        if (ti.Type != null && Bad(ti.Type, out var w3)) return w3;
                    }
                }
            }
            // unsafe / fixed / stackalloc are syntax, caught separately below.
            foreach (var node in tree.GetRoot().DescendantNodes())
                if (node is UnsafeStatementSyntax || node is FixedStatementSyntax ||
                    node is StackAllocArrayCreationExpressionSyntax) return "unsafe code";
            return null;
        }

        // Inserts a cooperative watchdog/cancel check at the top of every block that
        // forms part of a loop, so a runaway `while(true)/do/for` can be aborted.
        private class LoopGuard : CSharpSyntaxRewriter
        {
            /// <summary>
            /// Passing false keeps the rewriter out of structured trivia, so doc comments and
            /// directives are left untouched.
            /// </summary>
            public LoopGuard() : base(false) { }
            /// <summary>
            /// The Tick statement is parsed anew on each call, so every insertion point gets its
            /// own node.
            /// </summary>
            private static StatementSyntax Tick() => SyntaxFactory.ParseStatement(
                "RevitParametricFacade.Core.ScriptKit.Tick();");
            private static BlockSyntax Wrap(StatementSyntax body)
            {
                // A block body gets Tick as its first statement. A single statement is wrapped, so
                // `while (x) i++;` becomes `while (x) { Tick(); i++; }`.
                if (body is BlockSyntax b)
                    return b.WithStatements(b.Statements.Insert(0, Tick()));
                return SyntaxFactory.Block(Tick(), body);
            }
            public override SyntaxNode VisitWhileStatement(WhileStatementSyntax node)
            { node = (WhileStatementSyntax)base.VisitWhileStatement(node);
              return node.WithStatement(Wrap(node.Statement)); }
            public override SyntaxNode VisitDoStatement(DoStatementSyntax node)
            { node = (DoStatementSyntax)base.VisitDoStatement(node);
              return node.WithStatement(Wrap(node.Statement)); }
            public override SyntaxNode VisitForStatement(ForStatementSyntax node)
            { node = (ForStatementSyntax)base.VisitForStatement(node);
              return node.WithStatement(Wrap(node.Statement)); }
            public override SyntaxNode VisitForEachStatement(ForEachStatementSyntax node)
            { node = (ForEachStatementSyntax)base.VisitForEachStatement(node);
              return node.WithStatement(Wrap(node.Statement)); }
            // goto is guarded too, so a backward jump can be aborted.
            public override SyntaxNode VisitGotoStatement(GotoStatementSyntax node)
            { return SyntaxFactory.Block(Tick(), (StatementSyntax)base.VisitGotoStatement(node)); }
        }

        public static byte[] Compile(string code, string[] refs, out string errors)
        {
            var tree = CSharpSyntaxTree.ParseText(code, new CSharpParseOptions(LanguageVersion.Latest));
            var guarded = (CSharpSyntaxNode)new LoopGuard().Visit(tree.GetRoot());
            // The tree is rebuilt from the rewritten root so that compilation and the Forbidden
            // check both see the guarded code.
            tree = CSharpSyntaxTree.Create(guarded, new CSharpParseOptions(LanguageVersion.Latest));
            var metadata = new List<MetadataReference>();
            // References are deduplicated by file name, ignoring case, so a second path to the
            // same DLL name is skipped. Empty paths, missing files and files that fail to load are
            // dropped without error.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in refs)
            {
                if (string.IsNullOrEmpty(r) || !File.Exists(r)) continue;
                if (!seen.Add(Path.GetFileName(r))) continue;
                try { metadata.Add(MetadataReference.CreateFromFile(r)); } catch { }
            }
            // A fresh GUID gives each compiled script a distinct assembly name.
            var comp = CSharpCompilation.Create(
                "PelvatraScript_" + Guid.NewGuid().ToString("N"),
                new[] { tree },
                metadata,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: OptimizationLevel.Release,
                    allowUnsafe: false,
                    concurrentBuild: true));
            // The check runs before Emit, so code that uses a forbidden symbol never produces an
            // assembly image.
            var badRef = Forbidden(comp, tree);
            if (badRef != null) { errors = "Not allowed in Pelvatra scripts: " + badRef + " (no files, network, processes, reflection, threads). Use the kit and the Revit API only."; return null; }
            using (var ms = new MemoryStream())
            {
                var res = comp.Emit(ms);
                if (!res.Success)
                {
                    // Only errors are reported, at most the first 25, each prefixed with a 1-based
                    // line number.
                    errors = string.Join("\n", res.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)
                        .Take(25).Select(d => "line " + (d.Location.GetLineSpan().StartLinePosition.Line + 1) + ": " + d.GetMessage()));
                    return null;
                }
                errors = null;
                // On success `errors` is null and the complete DLL image is returned as bytes.
                return ms.ToArray();
            }
        }
    }
}
