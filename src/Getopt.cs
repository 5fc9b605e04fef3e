using System;
using System.Collections.Generic;
using System.Linq;

namespace LORVIVIO.Base.OS
{
    /// <summary>
    /// A command line option with a long name ("--name") and a short name ("-x").
    /// </summary>
    public sealed class LongOption
    {
        public enum ArgType
        {
            REQUIRED_ARGUMENT
        }

        public String Name { get; private set; }
        public char ShortName { get; private set; }

        /// <summary>
        /// Every option takes an argument, the one kind of argType there is.
        /// </summary>
        public LongOption(String name, ArgType argType, char shortName)
        {
            this.Name = name;
            this.ShortName = shortName;
        }
    }

    /// <summary>
    /// Parses "--name value", "--name=value" and "-x value" for the options given. Arguments that
    /// name no option are passed over.
    /// </summary>
    public sealed class Getopt
    {
        private readonly Dictionary<String, Object> m_values = new Dictionary<String, Object>();

        public Getopt(String[] args, LongOption[] options)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                String arg = args[i];
                String value = null;
                LongOption option = null;
                if (arg.StartsWith("--"))
                {
                    int equals = arg.IndexOf('=');
                    if (equals >= 0)
                    {
                        value = arg.Substring(equals + 1);
                        arg = arg.Substring(0, equals);
                    }
                    option = options.FirstOrDefault(o => o.Name == arg.Substring(2));
                }
                else if (arg.Length == 2 && arg[0] == '-')
                {
                    option = options.FirstOrDefault(o => o.ShortName == arg[1]);
                }

                if (option == null)
                    continue;
                if (value == null && i + 1 < args.Length)
                    value = args[++i];
                m_values[option.Name] = value;
            }
        }

        /// <summary>
        /// The argument given for the option of that long name, or null when it was not given.
        /// </summary>
        public Object this[String name]
        {
            get { return m_values.TryGetValue(name, out Object value) ? value : null; }
        }
    }

} // LORVIVIO.Base.OS namespace
