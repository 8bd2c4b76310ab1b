// Stand-in for the maker's EVVOVANTools library: settings (INI files), the log, the single-run lock,
// JSON and the annotations of the config tool. Only the members that PCGeneric calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace EVVOVANTools
{
    public enum ErrorLevel { DEBUG, CRITICAL, WARNING, WARN, error, warn, MISSING, ERROR, VERBOSE, INFORMATION, MEDIUM, HIGH, LOW, COM_SERVER }

    public enum ErrorType { NO_CONSOLE }

    /// <summary>
    /// A named settings file, NAME.ini in the working folder: [Domain] sections of key=value lines.
    /// </summary>
    public class ConfigInstance
    {
        protected string path;
        protected Dictionary<string, Dictionary<string, string>> domains = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public ConfigInstance(string name)
        {
            this.path = Path.Combine(Directory.GetCurrentDirectory(), name + ".ini");
        }

        public bool exists()
        {
            return File.Exists(this.path);
        }

        public void read()
        {
            this.domains.Clear();
            Dictionary<string, string> domain = null;

            foreach (string rawLine in File.ReadAllLines(this.path))
            {
                string line = rawLine.Trim();

                if (line.StartsWith("[") && line.EndsWith("]"))
                    domain = this.getDomain(line.Substring(1, line.Length - 2).Trim());
                else if (domain != null && line.Contains("=") && !line.StartsWith(";"))
                    domain[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string get(string domain, string key, string defaultValue)
        {
            Dictionary<string, string> keys;
            string value;

            if (this.domains.TryGetValue(domain, out keys) && keys.TryGetValue(key, out value))
                return value;

            return defaultValue;
        }

        public void set(string domain, string key, string value)
        {
            this.getDomain(domain)[key] = value;
        }

        public void write()
        {
            List<string> lines = new List<string>();

            foreach (KeyValuePair<string, Dictionary<string, string>> domain in this.domains)
            {
                lines.Add("[" + domain.Key + "]");

                foreach (KeyValuePair<string, string> entry in domain.Value)
                    lines.Add(entry.Key + "=" + entry.Value);

                lines.Add("");
            }

            File.WriteAllLines(this.path, lines);
        }

        public Dictionary<string, string> getDomainKeysStartingWith(string domain, string prefix)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (KeyValuePair<string, string> entry in this.getDomain(domain))
            {
                if (entry.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    result.Add(entry.Key, entry.Value);
            }

            return result;
        }

        protected Dictionary<string, string> getDomain(string domain)
        {
            if (!this.domains.ContainsKey(domain))
                this.domains[domain] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return this.domains[domain];
        }
    }

    /// <summary>
    /// The program's own settings: PCGeneric.ini in the working folder.
    /// </summary>
    public static class Config
    {
        private static ConfigInstance instance = new ConfigInstance("PCGeneric");

        public static void read()
        {
            instance = new ConfigInstance("PCGeneric");

            if (instance.exists())
                instance.read();
        }

        public static string get(string domain, string key, string defaultValue)
        {
            return instance.get(domain, key, defaultValue);
        }

        public static Dictionary<string, string> getDomainKeysStartingWith(string domain, string prefix)
        {
            return instance.getDomainKeysStartingWith(domain, prefix);
        }

        public static string getVersion()
        {
            Assembly program = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return program.GetName().Version.ToString(2);
        }
    }

    /// <summary>
    /// The log: each line with its time and level to the console and to PCGeneric.log in the working folder.
    /// </summary>
    public static class Debug
    {
        private static readonly object padlock = new object();

        public static void writeLine(string message)
        {
            write(message, ErrorLevel.DEBUG, null, true);
        }

        public static void writeLine(string message, ErrorLevel level)
        {
            write(message, level, null, true);
        }

        public static void writeLine(string message, Exception exception)
        {
            write(message, ErrorLevel.ERROR, exception, true);
        }

        public static void writeLine(string message, ErrorLevel level, Exception exception)
        {
            write(message, level, exception, true);
        }

        public static void writeLine(string message, ErrorLevel level, ErrorType type)
        {
            write(message, level, null, type != ErrorType.NO_CONSOLE);
        }

        private static void write(string message, ErrorLevel level, Exception exception, bool toConsole)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message;

            if (exception != null)
                line += " " + exception.GetType().Name + ": " + exception.Message;

            lock (padlock)
            {
                if (toConsole)
                    Console.WriteLine(line);

                File.AppendAllText(Path.Combine(Directory.GetCurrentDirectory(), "PCGeneric.log"), line + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// The single-run lock: a lock file in the working folder, held while the program runs.
    /// </summary>
    public class Mutex
    {
        protected FileStream lockFile = null;

        public bool singleProgramOwnershipCheck()
        {
            try
            {
                this.lockFile = new FileStream(Path.Combine(Directory.GetCurrentDirectory(), "PCGeneric.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                Debug.writeLine("Another run of the program holds the lock", ErrorLevel.WARNING);
                return false;
            }
        }

        public void release()
        {
            if (this.lockFile != null)
                this.lockFile.Dispose();

            this.lockFile = null;
        }
    }

    public static class JSON
    {
        public static T decode<T>(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
        }

        public static string encode(object value)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(value);
        }
    }

    public class BaseConfigOptions
    {
    }
}

namespace EVVOVANTools.Annotations
{
    using System;

    [AttributeUsage(AttributeTargets.Class)]
    public class AnnotationClass : Attribute
    {
        public readonly string name, description;
        public readonly bool multipleInstances;

        public AnnotationClass(string name, string description, bool multipleInstances)
        {
            this.name = name;
            this.description = description;
            this.multipleInstances = multipleInstances;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DomainAnnotation : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ConfigurationAnnotation : Attribute
    {
        public enum ConfigType { SELECTION, INT, STRING_LIST, STRING }

        public readonly ConfigType type;
        public readonly object defaultValue;
        public readonly bool multiple;
        public readonly string name, description;

        public ConfigurationAnnotation(ConfigType type, object defaultValue, string name, string description)
            : this(type, defaultValue, false, name, description)
        {
        }

        public ConfigurationAnnotation(ConfigType type, object defaultValue, bool multiple, string name, string description)
        {
            this.type = type;
            this.defaultValue = defaultValue;
            this.multiple = multiple;
            this.name = name;
            this.description = description;
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class OptionAnnotation : Attribute
    {
        public readonly string option;

        public OptionAnnotation(string option)
        {
            this.option = option;
        }
    }
}
