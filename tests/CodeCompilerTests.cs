using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace JaldeMex.CodeCompilers.Tests
{
    public class CodeCompilerTests
    {
        private static CodeVariable Number(string name, string value)
        {
            // The pattern ^[0-9]+$ accepts only whole digit strings, so values such as "1; }" and
            // "abc" fail validation.
            return new CodeVariable(name, "A number", value, new Regex(@"^[0-9]+$"), "Digits only");
        }

        private static CodeCompiler Snippet(string functionalPart, string returnStatement, params CodeVariable[] variables)
        {
            return new CodeCompiler(functionalPart, returnStatement, new List<CodeVariable>(variables));
        }

        [Fact]
        public void CompleteSourceIsCalledByClassAndFunctionName()
        {
            CodeCompiler compiler = new CodeCompiler(
                "namespace Maths { public class Adder { public int Add(int a, int b) { return a + b; } } }");

            Assert.False(compiler.HasErrors);
            Assert.Equal(5, compiler.CallFunction<int>("Maths.Adder", "Add", 2, 3));
        }

        [Fact]
        public void SnippetVariablesAreSubstitutedAndCalled()
        {
            CodeCompiler compiler = Snippet("int total = %First% * %Second%;", "total.ToString()",
                Number("%First%", "6"), Number("%Second%", "7"));

            Assert.False(compiler.HasErrors);
            Assert.Equal("42", compiler.CallFunction());
        }

        [Fact]
        public void RejectedSnippetReportsErrorsAndCallGivesDefault()
        {
            // If inserted, the value "1; }" would end the statement and close the block, so the
            // digit-only pattern must reject it, and the call must then return null.
            CodeCompiler compiler = Snippet("int x = %Value%;", "x.ToString()", Number("%Value%", "1; }"));

            Assert.True(compiler.HasErrors);
            Assert.Null(compiler.CallFunction());
        }

        [Fact]
        public void InvalidVariablesAreRejectedBeforeCompiling()
        {
            // A name without surrounding percent signs and a value that fails its pattern are each
            // expected to yield exactly one error.
            Assert.Equal(new List<string> { "Value does not meet namine requirements" },
                Snippet("", "\"\"", Number("Value", "1")).GetErrors());
            Assert.Equal(new List<string> { "%Value%: abc does not meet regualr expression requirements" },
                Snippet("", "%Value%", Number("%Value%", "abc")).GetErrors());
        }

        [Fact]
        public void BlockCommentsAndEscapingTheMethodAreRejected()
        {
            Assert.Equal(new List<string> { "Block commenting is not allowed (/* */)" },
                Snippet("/* note */", "\"\"").GetErrors());
            // A stray closing brace may produce several errors, but each one must be the escape
            // message.
            List<string> escapeErrors = Snippet("} public static string Other() {", "\"\"").GetErrors();
            Assert.NotEmpty(escapeErrors);
            Assert.All(escapeErrors, error => Assert.Equal("User is not allowed to escape the method", error));
            // Braces after // and inside char or string literals, even after an escaped quote,
            // must not count as leaving the method.
            Assert.False(Snippet("if (true) { } // }", "\"\"").HasErrors);
            Assert.False(Snippet("char close = '}'; string open = \"{\\\"\";", "close + open").HasErrors);
        }

        [Fact]
        public void CompilerErrorsAreReportedWithTheirLine()
        {
            CodeCompiler compiler = Snippet("int x = undefinedName;", "x.ToString()");

            List<string> errors = compiler.GetErrors();
            Assert.Single(errors);
            Assert.StartsWith("Line 8: ", errors[0]);
            Assert.Null(compiler.CallFunction());
        }
    }
}
