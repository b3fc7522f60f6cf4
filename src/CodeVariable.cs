using System.Text.RegularExpressions;

namespace JaldeMex.CodeCompilers
{
    public class CodeVariable
    {
        public string VariableName { get; set; }
        public Regex NameRegex { get; set; }
        public Regex ValueRegex { get; set; }
        public string VariableValue { get; set; }
        public string VariableDescription { get; set; }
        public string HelpText { get; set; }

        public CodeVariable(string variableName, string variableDescription, string variableValue, Regex valueRegex, Regex nameRegex, string helpText)
        {
            VariableName = variableName;
            VariableDescription = variableDescription;
            VariableValue = variableValue;
            ValueRegex = valueRegex;
            NameRegex = nameRegex;
            HelpText = helpText;
        }

        /// <summary>
        /// The default name pattern requires the name to start and end with '%', with at least two
        /// characters between them: "%Rate%" matches, but "%A%" does not.
        /// </summary>
        public CodeVariable(string variableName, string variableDescription, string variableValue, Regex valueRegex, string helpText) :
            this(variableName, variableDescription, variableValue, valueRegex, new Regex(@"^\%[(a-z)(A-Z)(_)]+[(a-z)(A-Z)(_)(0-9)]+\%$"), helpText)
        {

        }

        public override string ToString()
        {
            return VariableDescription;
        }

        /// <summary>
        /// Match succeeds on any part of the name unless the pattern is anchored, as the default
        /// one is.
        /// </summary>
        public bool IsNameValid
        {
            get
            {
                return NameRegex.Match(VariableName).Success;
            }
        }

        /// <summary>
        /// ValueRegex comes from the caller, so how strict it is depends on its pattern.
        /// </summary>
        public bool IsValueValid
        {
            get
            {
                return ValueRegex.Match(VariableValue).Success;
            }
        }
    }
}
