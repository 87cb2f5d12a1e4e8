/*
 * Declares two property attributes. CommandLineSwitchAttribute stores a name and a description
 * given at construction. CommandLineAliasAttribute may appear several times on one property and
 * stores one alias each time.
 */
using System;

namespace QuasaRo.Common.Lib.Configuration.CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CommandLineSwitchAttribute : Attribute
    {
        public string Name => _name;
        public string Description => _description;

        /// <summary>
        /// The constructor overwrites these empty-string initializers with whatever is passed, null
        /// included.
        /// </summary>
        readonly string _name = "";
        readonly string _description = "";

        public CommandLineSwitchAttribute(string name, string description)
        {
            _name = name;
            _description = description;
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class CommandLineAliasAttribute : Attribute
    {
        public string Alias => _alias;

        readonly string _alias = "";

        public CommandLineAliasAttribute(string alias)
        {
            _alias = alias;
        }
    }
}
