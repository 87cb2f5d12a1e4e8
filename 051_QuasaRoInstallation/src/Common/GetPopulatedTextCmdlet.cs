using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Text.RegularExpressions;
using QuasaRo.Installation.Lib.Xml;

namespace QuasaRo.Installation.Common
{
    [Cmdlet(VerbsCommon.Get, "PopulatedText", SupportsShouldProcess = true)]
    public class GetPopulatedTextCmdlet : PSCmdlet
    {
        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>The text.</value>
        [Parameter(ValueFromPipeline = true)]
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the dictionary.
        /// </summary>
        /// <value>The dictionary.</value>
        [Parameter(Position = 0)]
        public Dictionary<string, string> Dictionary { get; set; }


        protected override void ProcessRecord()
        {
            WriteObject(PopulateText());
        }

        /// <summary>
        /// Populates the text.
        /// </summary>
        /// <returns></returns>
        internal string PopulateText()
        {
            string text = Text;
            // Null or empty text is returned unchanged without needing Dictionary.
            if(string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Function placeholders must be replaced first. The plain pattern also matches
            // "${xmlEncode(Name)}" and would look up "xmlEncode(Name)" as a key and throw. Here it
            // becomes the XML-encoded value of Dictionary["Name"].
            text = Regex.Replace(text, @"\$\{\s*(?<function>[^\s\(\}]+)\s*\((?<key>[^\s\}\)]+)\s*\)\s*\}", FunctionKeyReplacer);
            // Plain "${Key}" placeholders; whitespace inside the braces is allowed, e.g. "${ Key
            // }".
            text = Regex.Replace(text, @"\$\{\s*(?<key>[^\s\}]+)\s*\}", KeyReplacer);

            return text;
        }

        /// <summary>
        /// Only names listed here are accepted; any other name in "${name(key)}" throws.
        /// </summary>
        private static readonly Dictionary<string, Func<string, string>> Functions = new Dictionary<string, Func<string, string>>
            {
                {"xmlEncode", XmlTextEncoder.Encode},
            };

        /// <summary>
        /// Functions the key replacer match evaluator.
        /// </summary>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        string FunctionKeyReplacer(Match m)
        {
            string functionName = GetGroupValue(m, "function");
            if (!Functions.ContainsKey(functionName))
            {
                throw new ApplicationException("Not supported function '" + functionName + "'");
            }

            // Both patterns define a "key" group, so KeyReplacer serves both passes.
            string key = KeyReplacer(m);
            key = Functions[functionName].Invoke(key);
            return key;
        }

        /// <summary>
        /// Keys the replacer match evaluator.
        /// </summary>
        /// <param name="m">The m.</param>
        /// <returns></returns>
        string KeyReplacer(Match m)
        {
            // Dictionary is checked only when a placeholder matches, so text without placeholders
            // needs none. One unknown key aborts the whole replacement.
            if(Dictionary == null)
            {
                throw new ApplicationException("Dictionary is not assigned.");
            }

            string key = GetGroupValue(m, "key");
            if(!Dictionary.ContainsKey(key))
            {
                throw new ApplicationException("[unknown key '" + key + "'] in text.");
            }

            return Dictionary[key];
        }

        /// <summary>
        /// Gets the group value from a match.
        /// </summary>
        /// <param name="m">The match object to get value from.</param>
        /// <param name="groupname">Name of the group.</param>
        /// <returns></returns>
        private static string GetGroupValue(Match m, string groupname)
        {
            Group group = m.Groups[groupname];
            if (group == null)
            {
                throw new ArgumentException("Cannot find group '" + groupname + "'");
            }
            return group.Value;
        }
    }
}
