/*
 * Computes and prints a circle's area by compiling a snippet that uses the %Radius% variable,
 * whose value 2.5 must match a pattern for positive numbers.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using JaldeMex.CodeCompilers;

namespace JaldeMex.CodeCompilers.Example
{
    public static class Program
    {
        public static void Main()
        {
            List<CodeVariable> variables = new List<CodeVariable>
            {
                new CodeVariable("%Radius%", "Circle radius", "2.5", new Regex(@"^[0-9]+(\.[0-9]+)?$"), "A positive number")
            };
            CodeCompiler compiler = new CodeCompiler("double area = Math.PI * %Radius% * %Radius%;", "area.ToString(\"F2\")", variables);

            // Return early so a snippet that failed is never called; the tests expect CallFunction
            // to give null in that case.
            if (compiler.HasErrors)
            {
                compiler.GetErrors().ForEach(Console.WriteLine);
                return;
            }

            Console.WriteLine("Area: " + compiler.CallFunction());
        }
    }
}
