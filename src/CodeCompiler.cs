/*
 * Compiles C# source text into an in-memory assembly and runs a method from it through reflection.
 * The three-argument constructor builds a method body from statements plus a return expression,
 * checks each CodeVariable, replaces placeholders with their values, and scans the result for
 * block comments and stray closing braces. It then wraps the body in a fixed namespace, class and
 * static string method and compiles it. Any message recorded by these checks makes CompileCode
 * compile empty text instead of the body. Callers check HasErrors or GetErrors, then call
 * CallFunction.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace JaldeMex.CodeCompilers
{
    public class CodeCompiler
    {
        /// <summary>
        /// Messages from the checks that run before compiling; GetErrors places them ahead of
        /// compiler errors.
        /// </summary>
        private List<string> _PreCompileErrors = new List<string>();
        /// <summary>
        /// Set by CompileCode, which both constructors call, so GetErrors can read it.
        /// </summary>
        private CompilerResults _CompiledCode = null;

        /// <summary>
        /// Rebuilds the full error list on every read.
        /// </summary>
        public bool HasErrors
        {
            get { return GetErrors().Count > 0; }
        }

        public CodeCompiler(string codeToCompile)
        {
            CompileCode(codeToCompile);
        }

        public CodeCompiler(string functionalPart, string returnStatement, List<CodeVariable> variableList)
        {
            string codeBody = BuildCodeBody(functionalPart, returnStatement);
            ValidateCodeVariables(variableList);
            // Replacement happens before ValidateCode, so substituted values are also scanned for
            // block comments and braces.
            codeBody = SubstituteCodeVariables(codeBody, variableList);
            ValidateCode(codeBody);
            CompileCode(BuildCodeFunction(codeBody));
        }

        public string CallFunction()
        {
            // These names match the wrapper that BuildCodeFunction() generates.
            return CallFunction<string>("MyNamespace.MyClass", "MyFunction", null);
        }

        /// <summary>
        /// Returns default(T) when any error exists instead of touching the compiled assembly.
        /// </summary>
        public T CallFunction<T>(string namespaceAndClassName, string functionName, params object[] paramArray)
        {
            if (HasErrors)
            {
                return default(T);
            }

            object obj = _CompiledCode.CompiledAssembly.CreateInstance(namespaceAndClassName);
            return (T)obj.GetType().InvokeMember(functionName, BindingFlags.InvokeMethod, null, obj, paramArray, CultureInfo.CurrentCulture);
        }

        public List<string> GetErrors()
        {
            List<string> list = new List<string>(_PreCompileErrors);
            for (int index = 0; index < _CompiledCode.Errors.Count; index++)
            {
                list.Add("Line " + _CompiledCode.Errors[index].Line + ": " + _CompiledCode.Errors[index].ErrorText);
            }
            return list;
        }

        /// <summary>
        /// For "int x = 2;" and "x.ToString()", this gives "int x = 2;" followed by "return
        /// x.ToString();", each on its own line.
        /// </summary>
        private static string BuildCodeBody(string functionalPart, string returnStatement)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(functionalPart);
            stringBuilder.AppendLine("return " + returnStatement + ";");
            return stringBuilder.ToString();
        }

        private static string BuildCodeFunction(string codeBody)
        {
            return BuildCodeFunction<string>(new List<string> { "using System;" }, "MyNamespace", "MyClass", "MyFunction()", codeBody);
        }

        private static string BuildCodeFunction<T>(IEnumerable<string> usingStatements, string nameSpace, string classname, string functionSignature, string functionBody)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (string item in usingStatements)
            {
                stringBuilder.AppendLine(item);
            }
            stringBuilder.AppendLine("namespace " + nameSpace);
            stringBuilder.AppendLine("{");
            stringBuilder.AppendLine("public partial class " + classname);
            stringBuilder.AppendLine("{");
            // typeof(T).FullName writes the return type in full, so string becomes System.String.
            stringBuilder.AppendLine("public static " + typeof(T).FullName + " " + functionSignature);
            stringBuilder.AppendLine("{");
            stringBuilder.AppendLine(functionBody);
            stringBuilder.AppendLine("}");
            stringBuilder.AppendLine("}");
            stringBuilder.AppendLine("}");
            return stringBuilder.ToString();
        }

        private void CompileCode(string code)
        {
            // Compiling empty text keeps the rejected body out of the assembly while _CompiledCode
            // is still set.
            if (_PreCompileErrors.Count > 0)
            {
                code = string.Empty;
            }

            using (var codeProvider = CodeDomProvider.CreateProvider("CSharp"))
            {
                CompilerParameters compilerParameters = new CompilerParameters();
                compilerParameters.GenerateExecutable = false;
                compilerParameters.GenerateInMemory = true;
                // Warnings at level 3 or below are reported in Errors and appear in GetErrors.
                compilerParameters.TreatWarningsAsErrors = true;
                compilerParameters.WarningLevel = 3;
                _CompiledCode = codeProvider.CompileAssemblyFromSource(compilerParameters, new[] { code });
            }
        }

        /// <summary>
        /// Each name is replaced everywhere it appears as plain text, in list order, so a later
        /// name may match text that an earlier value inserted.
        /// </summary>
        private static string SubstituteCodeVariables(string codeBody, IEnumerable<CodeVariable> variableList)
        {
            foreach (CodeVariable variableItem in variableList)
            {
                codeBody = codeBody.Replace(variableItem.VariableName, variableItem.VariableValue);
            }

            return codeBody;
        }

        /// <summary>
        /// Reports a bad name and a bad value separately, so one variable can add two messages.
        /// </summary>
        private void ValidateCodeVariables(IEnumerable<CodeVariable> variableList)
        {
            foreach (CodeVariable variableItem in variableList)
            {
                if (!variableItem.IsNameValid)
                {
                    _PreCompileErrors.Add(variableItem.VariableName + " does not meet namine requirements");
                }

                if (!variableItem.IsValueValid)
                {
                    _PreCompileErrors.Add(variableItem.VariableName + ": " + variableItem.VariableValue + " does not meet regualr expression requirements");
                }
            }
        }

        private void ValidateCode(string code)
        {
            int nestLevel = 0;

            // Flags both markers anywhere in the text, including inside string literals.
            if (code.Contains("/*") || code.Contains("*/"))
            {
                _PreCompileErrors.Add("Block commenting is not allowed (/* */)");
            }

            // Splits at both carriage return and line feed, so Windows line endings yield empty
            // entries, which the loop passes over.
            string[] codeLines = code.Split(Environment.NewLine.ToCharArray());
            foreach (string codeLine in codeLines)
            {
                string line = codeLine;
                // Drops everything from the first "//" onward so braces in comments are not
                // counted.
                if (line.Contains("//"))
                {
                    line = line.Substring(0, line.IndexOf("//"));
                }

                // Quote state resets on each line, but nestLevel carries across lines.
                char literalQuote = '\0';
                bool isVerbatim = false;
                bool isEscaped = false;
                char previousItem = '\0';
                foreach (char item in line)
                {
                    // Inside a literal, only the escape and closing quote matter; braces are
                    // ignored.
                    if (literalQuote != '\0')
                    {
                        if (isEscaped)
                        {
                            isEscaped = false;
                        }
                        else if (item == '\\' && !isVerbatim)
                        {
                            isEscaped = true;
                        }
                        else if (item == literalQuote)
                        {
                            literalQuote = '\0';
                        }

                        continue;
                    }

                    if (item == '"' || item == '\'')
                    {
                        literalQuote = item;
                        // An '@' just before the quote marks a verbatim literal, where backslash
                        // does not escape.
                        isVerbatim = previousItem == '@';
                    }

                    previousItem = item;

                    if (item == '{')
                    {
                        nestLevel++;
                    }

                    if (item == '}')
                    {
                        nestLevel--;
                    }

                    // A closing brace with no matching opening brace would close the generated
                    // method, as in "} class X {", which drops nestLevel to -1.
                    if (nestLevel < 0)
                    {
                        _PreCompileErrors.Add("User is not allowed to escape the method");
                        break;
                    }
                }
            }
        }
    }
}
