using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace QuasaRo.Common.Lib.Configuration.CommandLine
{
    /// <summary>
    /// Base of a program's command line: the constructor sets each property marked with
    /// <see cref="CommandLineSwitchAttribute"/> (static or instance) from the arguments, then the
    /// program runs <see cref="Execute"/>.
    /// A switch is written "-name", "/name" or "--name" (case-insensitive, aliases from
    /// <see cref="CommandLineAliasAttribute"/> too). A bool switch alone means true; other types
    /// take a value as "-name:value", "-name=value" or "-name value".
    /// </summary>
    public abstract class CommandLineParametersBase
    {
        /// <summary>
        /// Reads the process's own command line.
        /// </summary>
        protected CommandLineParametersBase() : this(Environment.GetCommandLineArgs().Skip(1).ToArray())
        {
        }

        protected CommandLineParametersBase(string[] args)
        {
            Parse(args ?? new string[0]);
        }

        /// <summary>
        /// Arguments that are not switches, in their order.
        /// </summary>
        public IList<string> UnhandledArguments { get; } = new List<string>();

        /// <summary>
        /// Runs the program; the result is its exit code.
        /// </summary>
        public abstract int Execute();

        private void Parse(string[] args)
        {
            var switches = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
            foreach (var property in GetType().GetProperties(flags))
            {
                var attribute = property.GetCustomAttribute<CommandLineSwitchAttribute>();
                if (attribute == null)
                    continue;
                switches[attribute.Name] = property;
                foreach (var alias in property.GetCustomAttributes<CommandLineAliasAttribute>())
                    switches[alias.Alias] = property;
            }

            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                var name = arg.StartsWith("--") ? arg.Substring(2) : arg.StartsWith("-") || arg.StartsWith("/") ? arg.Substring(1) : null;
                if (name == null)
                {
                    UnhandledArguments.Add(arg);
                    continue;
                }

                string value = null;
                var separator = name.IndexOfAny(new[] { ':', '=' });
                if (separator >= 0)
                {
                    value = name.Substring(separator + 1);
                    name = name.Substring(0, separator);
                }

                if (!switches.TryGetValue(name, out var property))
                {
                    UnhandledArguments.Add(arg);
                    continue;
                }

                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (value == null)
                {
                    if (type == typeof(bool))
                        value = "true";
                    else if (i + 1 < args.Length)
                        value = args[++i];
                    else
                        throw new ArgumentException("The switch '" + name + "' needs a value.");
                }

                object converted;
                try
                {
                    converted = type.IsEnum ? Enum.Parse(type, value, true) : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("Invalid value '" + value + "' for the switch '" + name + "'.", e);
                }
                property.SetValue(property.GetMethod.IsStatic ? null : this, converted);
            }
        }
    }
}
