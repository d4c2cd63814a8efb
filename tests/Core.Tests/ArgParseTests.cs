/*
 * Checks the command-line parser against a Commands object whose attributed methods mirror the
 * program's commands. Each action records its arguments as a formatted string in Called, and Run
 * parses, invokes the returned action and hands back that string. The constructor redirects
 * console error and output into string writers, so refusal messages and help text can be asserted.
 */
using System;
using System.IO;
using Telmeria.Hubic.Sync.Miscellaneous;
using Xunit;

namespace Core.Tests
{
    public class ArgParseTests
    {
        /// <summary>Commands shaped like the program's run, speed and update commands.</summary>
        public class Commands
        {
            public string Called;

            /// <summary>
            /// Option parameters take --name=value and Flag parameters take a bare --name. Absent
            /// ones keep their defaults, so "run" alone gives debug 0, a null culture formatted as
            /// empty and false, which is "run 0  False" with two spaces.
            /// </summary>
            [CommandAction("run", Description = "RUN")]
            public void Run([CommandParameter(Kind = ParamKind.Option)] int debug = 0,
                [CommandParameter(Kind = ParamKind.Option)] string culture = null,
                [CommandParameter(Kind = ParamKind.Flag)] bool showsync = false)
            {
                Called = string.Format("run {0} {1} {2}", debug, culture, showsync);
            }

            [CommandAction("speed")]
            public void Speed([CommandParameter(Kind = ParamKind.Option)] long? upload = null)
            {
                // A null upload concatenates as empty, so a bare "speed" would record "speed "
                // with a trailing space.
                Called = "speed " + upload;
            }

            [CommandAction("update")]
            public void Update(string name)
            {
                // The name parameter has no attribute, so it is a required positional: the tests
                // refuse both zero values and two values.
                Called = "update " + name;
            }

            /// <summary>
            /// The command is named by two words, and params gathers every positional after them,
            /// so "backup list a b" records "list a,b".
            /// </summary>
            [CommandAction("backup", "list")]
            public void List(params string[] names)
            {
                Called = "list " + string.Join(",", names);
            }
        }

        readonly Commands _commands = new Commands();
        readonly ArgParse _parser;
        readonly StringWriter _err = new StringWriter();
        readonly StringWriter _out = new StringWriter();

        public ArgParseTests()
        {
            // The localizer returns a format only for ARG_MISCERROR and echoes every other key
            // unchanged, so error output carries raw keys such as ARG_UNKNOWNCMD that the asserts
            // search for.
            _parser = new ArgParse(key => key == "ARG_MISCERROR" ? "{0}: {1}" : key);
            _parser.AddCommands(_commands);
            // SetError and SetOut replace the process-wide console writers, so each test instance
            // captures whatever the parser prints while it runs.
            Console.SetError(_err);
            Console.SetOut(_out);
        }

        /// <summary>
        /// Returns null when Parse refuses the arguments, and in that case no action runs and
        /// Called is left as it was.
        /// </summary>
        string Run(params string[] args)
        {
            Action action = _parser.Parse(args);
            if (action == null)
                return null;
            action();
            return _commands.Called;
        }

        [Fact]
        public void CommandsTakeFlagsOptionsAndPositionals()
        {
            Assert.Equal("run 0  False", Run("run"));
            Assert.Equal("run 3 fr-FR True", Run("run", "--debug=3", "--showsync", "--culture=fr-FR"));
            Assert.Equal("speed 2048", Run("speed", "--upload=2048"));
            Assert.Equal("update Photos", Run("update", "Photos"));
            Assert.Equal("list a,b", Run("backup", "list", "a", "b"));
        }

        [Fact]
        public void WrongArgumentsAreRefusedWithUsage()
        {
            Assert.Null(Run("unknown"));
            Assert.Contains("ARG_UNKNOWNCMD", _err.ToString());
            // Refused in order: an unknown option, a value on a flag, an option with no value, a
            // non-integer value, a number beyond long's range, a missing positional and an extra
            // positional.
            Assert.Null(Run("run", "--verbose"));
            Assert.Null(Run("run", "--showsync=1"));
            Assert.Null(Run("run", "--debug"));
            Assert.Null(Run("run", "--debug=x"));
            Assert.Null(Run("speed", "--upload=99999999999999999999"));
            Assert.Null(Run("update"));
            Assert.Null(Run("update", "a", "b"));
            // Called is still null, which proves that none of the refused command lines ran an
            // action.
            Assert.Null(_commands.Called);
            Assert.Contains("ARG_UNKNOWNOPT", _err.ToString());
        }

        [Fact]
        public void HelpListsTheCommands()
        {
            // Empty arguments return the parser's own DefaultCommand delegate, the same instance,
            // rather than a new one.
            Assert.Same(_parser.DefaultCommand, _parser.Parse(new string[0]));
            Run("help");
            string help = _out.ToString();
            Assert.Contains("run", help);
            Assert.Contains("backup list", help);
            Assert.Contains("update", help);
            Run("help", "run");
            Assert.Contains("[--debug=VALUE]", _out.ToString());
        }
    }
}
