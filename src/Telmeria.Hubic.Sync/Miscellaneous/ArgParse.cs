/*
 * Turns command-line arguments into a deferred call to a method marked with
 * CommandActionAttribute, and prints help text for those methods. AddCommands reflects over a
 * handler object and files each marked public method in a tree of sorted dictionaries keyed by
 * path words, with the method itself stored under "__invoke" at the end of its path. Parse walks
 * that tree with the leading arguments, then matches --flag, --name=value and positional values to
 * the method's parameters, converting text through the parameter type's static Parse(string). It
 * returns a delegate to run later, or null after writing usage to standard error. Message keys
 * pass through Translate before printing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    /// <summary>
    /// How a parameter appears on the command line: Flag as --name, Option as --name=value,
    /// Positional as a bare value; ParamComparer sorts by this numeric order, so help lists flags,
    /// then options, then positionals.
    /// </summary>
    public enum ParamKind
    {
        Flag,
        Option,
        Positional
    }
    public class ArgParse
    {
        /// <summary>
        /// Each key is a path word mapping to a sub-dictionary, and the "__invoke" key holds the
        /// CommandDesc of the command whose path ends at that node.
        /// </summary>
        private IDictionary<string, object> _commandTree;

        public string Header { get; set; }
        public string Footer { get; set; }

        public Action DefaultCommand { get; set; }
        public Func<string, string> Translate { get; set; }

        public ArgParse(Func<string, string> translate)
        {
            _commandTree = new SortedDictionary<string, object>();
            // Registers this object's own Help method, so "help" exists before any other handler
            // is added.
            AddCommands(this);
            // With no arguments at all, Parse hands back this action, which prints the full
            // summary.
            DefaultCommand = new Action(() => Help());
            Translate = translate;
        }

        /// <summary>
        /// Can be called once per handler; methods without CommandActionAttribute are ignored, and
        /// a second method with an already registered path makes the final Add throw because
        /// "__invoke" already exists.
        /// </summary>
        public void AddCommands(object handler)
        {
            // Gets method infos that have the CommandActionAttribute
            var meths = from mi in handler.GetType().GetMethods()
                        select new CommandDesc
                        {
                            Target = handler,
                            Info = mi,
                            Meta = (CommandActionAttribute)mi.GetCustomAttributes(typeof(CommandActionAttribute), false).FirstOrDefault()
                        };

            // Registers the tree of sub-commands
            foreach (var c in meths.Where(m => m.Meta != null))
            {
                // Walks from the root, creating missing nodes; for a path of "sync" and "run" the
                // command ends up in root["sync"]["run"]["__invoke"].
                var curTree = _commandTree;
                object subnode;

                foreach (string cmd in c.Meta.Path)
                {
                    if (!curTree.TryGetValue(cmd, out subnode))
                    {
                        subnode = new SortedDictionary<string, object>();
                        curTree.Add(cmd, subnode);
                    }
                    curTree = ((IDictionary<string, object>)subnode);
                }
                curTree.Add("__invoke", c);
            }
        }

        /// <summary>
        /// Header and footer are optional; between them comes a one-line summary of every
        /// registered command.
        /// </summary>
        public void ShowHelp(TextWriter output)
        {
            if (!string.IsNullOrWhiteSpace(Header))
            {
                output.WriteLine(Header);
                output.WriteLine();
            }
            _showTreeHelp(_commandTree, output, false);
            if (!string.IsNullOrEmpty(Footer))
            {
                output.WriteLine();
                output.WriteLine(Footer);
            }
        }
        /// <summary>
        /// Detailed mode prints full usage for every command under the given node, recursively;
        /// otherwise it prints an aligned two-column summary.
        /// </summary>
        private void _showTreeHelp(IDictionary<string, object> tree, TextWriter output, bool detailed)
        {
            if (detailed)
            {
                foreach (var cmd in _getCommands(tree))
                {
                    _showCommandHelp(cmd, output);
                    output.WriteLine();
                }
            }
            else
            {
                var commands = _getCommands(tree).Select(_getCommandSummary).ToList();
                // Column width is the longest path plus two, so with "help" (4) and "sync run" (8)
                // the width is 10 and the descriptions start in the same column.
                int maxLength = commands.Select(c => c.Item1.Length).Max() + 2;

                foreach (var cmd in commands)
                {
                    output.WriteLine(cmd.Item1 + string.Concat(Enumerable.Repeat(" ", maxLength - cmd.Item1.Length)) + cmd.Item2);
                }
            }
        }
        /// <summary>
        /// Prints a usage line, then indented description lines for the command and each described
        /// parameter.
        /// </summary>
        private void _showCommandHelp(ArgParse.CommandDesc cmd, TextWriter output)
        {
            // Sorting by kind and then position puts flags and options before positionals, which
            // is what the TakeWhile/SkipWhile split below relies on.
            var prms = _getParameters(cmd).OrderBy(a => a, new ParamComparer());
            var optionParams = prms.TakeWhile(a => a.Item2.Kind != ParamKind.Positional);
            var positionalParams = prms.SkipWhile(a => a.Item2.Kind != ParamKind.Positional);
            var args = cmd.Meta.Path.Concat(
                                       optionParams.Select(a => _formatArg(a.Item1, a.Item2))
                           ).Concat(
                                       optionParams.Any() && positionalParams.Any() ? new[] { "[--]" } : Enumerable.Empty<string>()
                           ).Concat(
                                       positionalParams.Select(a => _formatArg(a.Item1, a.Item2))
                           );
            output.WriteLine(string.Join(" ", args));

            var descLines = new List<string>();
            if (!string.IsNullOrWhiteSpace(cmd.Meta.Description))
            {
                descLines.Add(_tr(cmd.Meta.Description));
            }
            // Parameters whose description text is empty are dropped here, because _formatArgDesc
            // returns an empty string for them.
            descLines.AddRange(prms.Select(a => _formatArgDesc(a.Item1, a.Item2)).Where(d => !string.IsNullOrWhiteSpace(d)));

            if (descLines.Count > 0)
                output.WriteLine(string.Join("\n", descLines.Select(l => "  " + l)));
        }
        private Tuple<string, string> _getCommandSummary(ArgParse.CommandDesc cmd)
        {
            return Tuple.Create(string.Join(" ", cmd.Meta.Path), _tr(cmd.Meta.Description));
        }

        /// <summary>
        /// Returns DefaultCommand for no arguments, null after printing an error, otherwise a
        /// delegate that invokes the matched method.
        /// </summary>
        public Action Parse(string[] args)
        {
            if (args.Length == 0)
            {
                return DefaultCommand;
            }

            // The first pattern matches a bare "--name", the second "--name=value", where the
            // value may be empty.
            var shortOptReg = new Regex(@"^--([\w_]+)$");
            var longOptReg = new Regex(@"^--([\w_]+)=(.*)$");

            var curTree = _commandTree;
            int curArg = 0;
            // Descends while the next argument is a key of the current node; for "sync run --x" it
            // stops at root["sync"]["run"] with curArg at 2.
            for (; curArg < args.Length && curTree.ContainsKey(args[curArg]); curTree = (IDictionary<string, object>)curTree[args[curArg]], curArg++) ;
            ArgParse.CommandDesc cmd = null;
            try
            {
                cmd = ((ArgParse.CommandDesc)curTree["__invoke"]);
            }
            catch (KeyNotFoundException)
            {
                // When the reached node has no command, the message shows the matched words plus
                // the first unmatched one, followed by detailed help for every command below that
                // node.
                Console.Error.WriteLine(_tr("ARG_UNKNOWNCMD"), string.Join(" ", args.Take(curArg + 1)));
                _showTreeHelp(curTree, Console.Error, true);
                return null;
            }

            var prms = _getParameters(cmd).ToArray();
            // Option names on the command line must equal the C# parameter names, since lookup is
            // by ParameterInfo.Name.
            var cmdOptParams = prms.Where(p => p.Item2.Kind == ParamKind.Flag || p.Item2.Kind == ParamKind.Option).ToDictionary(p => p.Item1.Name);
            var cmdPosParams = prms.Where(p => p.Item2.Kind == ParamKind.Positional).ToArray();

            // Slots are indexed by parameter position: arrays start as an empty list that collects
            // repeated values, parameters with a default take it, others start null.
            object[] cmdArgs = prms.Select(p =>
                                {
                                    if (p.Item1.ParameterType.IsArray)
                                        return (object)new List<object>();
                                    else if (p.Item1.Attributes.HasFlag(ParameterAttributes.HasDefault))
                                        return p.Item1.DefaultValue;
                                    else
                                        return null;
                                }).ToArray();

            try
            {
                // Consumes flags and options until "--" (which is skipped), the first other
                // argument, or the end; any error is raised as ArgumentException and handled
                // below.
                for (; curArg < args.Length; curArg++)
                {
                    if (args[curArg] == "--")
                    {
                        curArg++;
                        break;
                    }
                    var m = shortOptReg.Match(args[curArg]);
                    if (m.Success)
                    {
                        Tuple<ParameterInfo, CommandParameterAttribute> optdef = null;

                        if (!cmdOptParams.TryGetValue(m.Groups[1].Value, out optdef))
                            throw new ArgumentException(_tr("ARG_UNKNOWNOPT"), m.Groups[1].Value);

                        if (optdef.Item2.Kind != ParamKind.Flag)
                            throw new ArgumentException(_tr("ARG_FLAGREQUIRED"), m.Groups[1].Value);

                        cmdArgs[optdef.Item1.Position] = true;
                        continue;
                    }
                    m = longOptReg.Match(args[curArg]);
                    if (m.Success)
                    {
                        Tuple<ParameterInfo, CommandParameterAttribute> optdef = null;

                        if (!cmdOptParams.TryGetValue(m.Groups[1].Value, out optdef))
                            throw new ArgumentException(_tr("ARG_UNKNOWNOPT"), m.Groups[1].Value);

                        if (optdef.Item2.Kind != ParamKind.Option)
                            throw new ArgumentException(_tr("ARG_OPTREQUIRED"), m.Groups[1].Value);

                        // An array option accumulates every occurrence, while a repeated scalar
                        // option keeps its last value.
                        if (optdef.Item1.ParameterType.IsArray)
                            ((List<object>)cmdArgs[optdef.Item1.Position]).Add(_parseValue(optdef.Item1, m.Groups[2].Value));
                        else
                            cmdArgs[optdef.Item1.Position] = _parseValue(optdef.Item1, m.Groups[2].Value);

                        continue;
                    }
                    // After the first non-option argument, a later "--x" is no longer read as an
                    // option and is taken as a positional value.
                    break;
                }

                // Each scalar positional takes one argument in order; an array positional absorbs
                // every remaining argument because curPos does not advance, so (string a, int[] b)
                // with "x 1 2" gives a="x" and b={1,2}.
                var curPos = 0;
                for (; curArg < args.Length && curPos < cmdPosParams.Length; curArg++)
                {
                    var optdef = cmdPosParams[curPos];
                    if (optdef.Item1.ParameterType.IsArray)
                    {
                        ((List<object>)cmdArgs[optdef.Item1.Position]).Add(_parseValue(optdef.Item1, args[curArg]));
                    }
                    else
                    {
                        cmdArgs[optdef.Item1.Position] = _parseValue(optdef.Item1, args[curArg]);
                        curPos++;
                    }
                }

                // Arguments left over mean more values were given than the positional parameters
                // can take.
                if(curArg != args.Length)
                    throw new ArgumentException(_tr("ARG_TOOMUNCHARGS"));

                // The next unfilled positional must be supplied unless it is optional or an array.
                if (curPos < cmdPosParams.Length && !cmdPosParams[curPos].Item1.IsOptional && !cmdPosParams[curPos].Item1.ParameterType.IsArray)
                    throw new ArgumentException(_tr("ARG_ARGREQUIRED"), cmdPosParams[curPos].Item1.Name);

                // Turns each collected list into an array of the parameter's element type, because
                // Invoke needs, for example, an int[] and not a List<object>.
                for (var k = 0; k < cmdArgs.Length; k++)
                {
                    var list = cmdArgs[k] as List<object>;
                    if (list != null)
                    {
                        Type baseType = prms[k].Item1.ParameterType.GetElementType();
                        Array a = Array.CreateInstance(baseType, list.Count);
                        Array.Copy(list.ToArray(), a, list.Count);
                        cmdArgs[k] = a;
                    }
                }
                // The call is deferred; exceptions thrown by the command surface as
                // TargetInvocationException when the delegate runs.
                return () => cmd.Info.Invoke(cmd.Target, cmdArgs);
            }
            catch (ArgumentException e)
            {
                // Prints the command's usage first; when a parameter name is known, only the first
                // line of the message is used, dropping any parameter-name text the exception adds
                // to it.
                _showCommandHelp(cmd, Console.Error);
                if (string.IsNullOrEmpty(e.ParamName))
                    Console.Error.WriteLine(e.Message);
                else
                    Console.Error.WriteLine(_tr("ARG_MISCERROR"), e.ParamName, e.Message.Split('\n')[0]);
                return null;
            }
        }

        /// <summary>
        /// Example: a string[] option named "path" renders as "[--path=VALUE]...", and an optional
        /// positional "name" as "[&lt;name&gt;]".
        /// </summary>
        private string _formatArg(ParameterInfo pi, CommandParameterAttribute meta)
        {
            string arrayStr = pi.ParameterType.IsArray ? "..." : string.Empty;
            switch (meta.Kind)
            {
                case ParamKind.Flag:
                    return string.Format("[--{0}]", pi.Name);
                case ParamKind.Option:
                    return string.Format("[--{0}=VALUE]", pi.Name) + arrayStr;
                case ParamKind.Positional:
                    return string.Format(pi.IsOptional ? "[<{0}>]" : "<{0}>", pi.Name) + arrayStr;
                default:
                    throw new InvalidOperationException();
            }
        }
        /// <summary>
        /// Combines the translated description with a default-value note for optional parameters
        /// that have a non-null default, prefixed by "--name: " or "name: "; yields an empty string
        /// when there is nothing to show.
        /// </summary>
        private string _formatArgDesc(ParameterInfo pi, CommandParameterAttribute meta)
        {
            string desc = string.Empty;
            if (!string.IsNullOrWhiteSpace(meta.Description))
            {
                desc += _tr(meta.Description);
            }
            if (pi.IsOptional && pi.DefaultValue != null)
            {
                desc += string.Format(_tr("ARG_DEFAULT"), pi.DefaultValue.ToString());
            }
            if (!string.IsNullOrWhiteSpace(desc))
            {
                switch (meta.Kind)
                {
                    case ParamKind.Flag:
                    case ParamKind.Option:
                        desc = string.Format("--{0}: ", pi.Name) + desc;
                        break;
                    case ParamKind.Positional:
                        desc = string.Format("{0}: ", pi.Name) + desc;
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }
            return desc;
        }
       
        /// <summary>
        /// Depth-first over the tree, yielding commands in the key order of each level, so help
        /// groups subcommands under their shared path.
        /// </summary>
        private static IEnumerable<ArgParse.CommandDesc> _getCommands(IDictionary<string, object> tree)
        {
            foreach (var entry in tree)
            {
                if (entry.Value is ArgParse.CommandDesc)
                    yield return (ArgParse.CommandDesc)entry.Value;
                else
                {
                    foreach (var subentry in _getCommands((IDictionary<string, object>)entry.Value))
                    {
                        yield return subentry;
                    }
                }
            }
        }
        private static IEnumerable<Tuple<ParameterInfo, CommandParameterAttribute>> _getParameters(ArgParse.CommandDesc cmd)
        {
            // Parameters without CommandParameterAttribute use CommandParameterAttribute.Default;
            // the sequence keeps declaration order, so index k matches parameter position k.
            return cmd.Info.GetParameters().Select(pi => Tuple.Create(pi, (CommandParameterAttribute)pi.GetCustomAttributes(typeof(CommandParameterAttribute), true).FirstOrDefault() ?? CommandParameterAttribute.Default));
        }
        /// <summary>
        /// Strings are returned unchanged, Nullable&lt;T&gt; is parsed as T, and any other type
        /// goes through its static Parse(string) called by reflection.
        /// </summary>
        private object _parseValue(ParameterInfo pi, string value)
        {
            Type valueType = pi.ParameterType.IsArray ? pi.ParameterType.GetElementType() : pi.ParameterType;
            if (valueType == typeof(string))
            {
                return value;
            }
            if (valueType.IsGenericType && valueType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                valueType = Nullable.GetUnderlyingType(valueType);
            }
            try
            {
                MethodInfo parseMethod = valueType.GetMethod("Parse", new Type[] { typeof(String) });
                return parseMethod.Invoke(null, new object[] { value });
            }
            catch (TargetInvocationException e)
            {
                // Format and overflow failures become usage errors. Other failures propagate.
                if (e.InnerException is FormatException || e.InnerException is OverflowException)
                {
                    throw new ArgumentException(string.Format(_tr("ARG_PARSEERROR"), value), pi.Name);
                }
                else
                    throw;
            }
            catch (OverflowException)
            {
                // Mono throws an overflow from Invoke without wrapping it.
                throw new ArgumentException(string.Format(_tr("ARG_PARSEERROR"), value), pi.Name);
            }
        }
        private string _tr(string key)
        {
            // Falls back to the key itself when Translate returns null.
            return Translate(key) ?? key;
        }

        /// <summary>
        /// Target is the handler instance the method is invoked on, and Meta supplies the path and
        /// description.
        /// </summary>
        private class CommandDesc
        {
            public object Target;
            public MethodInfo Info;
            public CommandActionAttribute Meta;
        }

        /// <summary>
        /// Example: a Positional parameter at position 0 sorts after a Flag at position 2, because
        /// kind is compared before position.
        /// </summary>
        private class ParamComparer : IComparer<Tuple<ParameterInfo, CommandParameterAttribute>>
        {
            public int Compare(Tuple<ParameterInfo, CommandParameterAttribute> x, Tuple<ParameterInfo, CommandParameterAttribute> y)
            {
                var kindCmp = (int)x.Item2.Kind - (int)y.Item2.Kind;
                if (kindCmp != 0)
                    return kindCmp;
                return x.Item1.Position - y.Item1.Position;
            }
        }

        /// <summary>
        /// With no words prints the full summary; with words it walks the tree as Parse does and,
        /// if every word matches, prints detailed help for all commands under that node, otherwise
        /// an error and the summary of the deepest node reached.
        /// </summary>
        [CommandActionAttribute("help", Description = "ARG_HELP_DESC")]
        public void Help([CommandParameterAttribute(Description = "ARG_HELP_COMMAND")]params string[] command)
        {
            if (command.Length == 0)
            {
                ShowHelp(Console.Out);
            }
            else
            {
                var curTree = _commandTree;
                int curArg = 0;
                for (; curArg < command.Length && curTree.ContainsKey(command[curArg]); curTree = (IDictionary<string, object>)curTree[command[curArg]], curArg++) ;

                if (curArg == command.Length)
                {
                    _showTreeHelp(curTree, Console.Out, true);
                }
                else
                {
                    Console.Error.WriteLine(_tr("ARG_UNKNOWNCMD"), string.Join(" ", command));
                    _showTreeHelp(curTree, Console.Error, false);
                }
            }
        }
    }
}
