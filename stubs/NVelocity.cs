// Stand-in for NVelocity, which no registry serves here: the part of the Velocity template
// language that Ui/*.vm use. References $name, $!name and ${name} with .Property, dictionary
// .key and .Method() steps; #foreach($x in $list) with $velocityCount; #if / #elseif / #else
// with a reference or !reference as condition; #end; ## line comments. An unresolved $name is
// written as it stands, $!name as nothing, as Velocity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace NVelocity
{
    public class VelocityContext
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly VelocityContext _parent;

        public VelocityContext() { }

        internal VelocityContext(VelocityContext parent) { _parent = parent; }

        public object Put(string key, object value)
        {
            _values[key] = value;
            return value;
        }

        internal bool TryGet(string key, out object value)
        {
            if (_values.TryGetValue(key, out value)) return true;
            return _parent != null && _parent.TryGet(key, out value);
        }
    }
}

namespace NVelocity.App
{
    public class VelocityEngine
    {
        /// <summary>
        /// Only calls without arguments are parsed: in $a.B(1) this stub reads .B as a property
        /// step and writes "(1)" out as text, unlike NVelocity, which calls B with the argument.
        /// </summary>
        private static readonly Regex Reference = new Regex(@"\G\$(!?)(\{)?([A-Za-z][\w-]*)((?:\.[A-Za-z_]\w*(?:\(\))?)*)(?(2)\})");
        /// <summary>
        /// Only these five directives are recognised; #set, #macro, #parse and the rest are written
        /// out as plain text in this stub, unlike NVelocity, which executes them.
        /// </summary>
        private static readonly Regex Directive = new Regex(@"\G#(foreach|if|elseif|else|end)\b\s*(?:\(\s*(.*?)\s*\))?");
        private static readonly Regex Loop = new Regex(@"^\$(\w+)\s+in\s+(\$.+)$");

        /// <summary>
        /// Does nothing in this stub, unlike NVelocity, whose Init sets up the engine's runtime
        /// (properties, resource loaders) for later evaluation.
        /// </summary>
        public void Init() { }

        public bool Evaluate(VelocityContext context, TextWriter writer, string logTag, TextReader reader)
        {
            var template = reader.ReadToEnd();
            var position = 0;
            var nodes = Parse(template, ref position, out var stop, out _);
            // A stray #end, #else or #elseif, like the other syntax errors found by Parse and
            // ParseRef, throws InvalidOperationException in this stub, where NVelocity throws its
            // ParseErrorException.
            if (stop != null) throw new InvalidOperationException($"{logTag}: #{stop} without a block");
            Render(nodes, context, writer);
            return true;
        }

        private abstract class Node { }

        private class Text : Node { public string Value; }

        private class Ref : Node { public string Source; public bool Silent; public string Name; public string[] Steps; }

        private class ForEach : Node { public string Variable; public Ref List; public List<Node> Body; }

        private class If : Node { public List<(Ref Condition, bool Negate, List<Node> Body)> Branches = new List<(Ref, bool, List<Node>)>(); public List<Node> Else; }

        /// <summary>Reads nodes up to #elseif, #else or #end, whose keyword and argument are returned.</summary>
        private static List<Node> Parse(string t, ref int i, out string stop, out string stopArgument)
        {
            var nodes = new List<Node>();
            var text = new System.Text.StringBuilder();
            stop = null;
            stopArgument = null;
            while (i < t.Length)
            {
                Match m;
                if (t[i] == '#' && i + 1 < t.Length && t[i + 1] == '#')
                {
                    while (i < t.Length && t[i] != '\n') i++;
                    continue;
                }

                if (t[i] == '$' && (m = Reference.Match(t, i)).Success)
                {
                    Flush(nodes, text);
                    nodes.Add(ToRef(m));
                    i += m.Length;
                    continue;
                }

                if (t[i] == '#' && (m = Directive.Match(t, i)).Success)
                {
                    Flush(nodes, text);
                    i += m.Length;
                    var keyword = m.Groups[1].Value;
                    var argument = m.Groups[2].Value;
                    switch (keyword)
                    {
                        case "foreach":
                            var loop = Loop.Match(argument);
                            if (!loop.Success) throw new InvalidOperationException("Bad #foreach(" + argument + ")");
                            var body = Parse(t, ref i, out var end, out _);
                            if (end != "end") throw new InvalidOperationException("#foreach without #end");
                            nodes.Add(new ForEach { Variable = loop.Groups[1].Value, List = ParseRef(loop.Groups[2].Value), Body = body });
                            break;
                        case "if":
                            var node = new If();
                            var condition = argument;
                            while (true)
                            {
                                var branch = Parse(t, ref i, out var next, out var nextArgument);
                                var negate = condition.StartsWith("!");
                                // A condition can only be a single reference or its negation;
                                // NVelocity also accepts comparisons and &&, || expressions, which
                                // here fail with "Bad reference".
                                node.Branches.Add((ParseRef(condition.TrimStart('!').Trim()), negate, branch));
                                if (next == "elseif") { condition = nextArgument; continue; }
                                if (next == "else")
                                {
                                    node.Else = Parse(t, ref i, out next, out _);
                                }

                                if (next != "end") throw new InvalidOperationException("#if without #end");
                                break;
                            }

                            nodes.Add(node);
                            break;
                        default:
                            stopArgument = argument;
                            stop = keyword;
                            return nodes;
                    }

                    continue;
                }

                text.Append(t[i++]);
            }

            Flush(nodes, text);
            return nodes;
        }

        private static void Flush(List<Node> nodes, System.Text.StringBuilder text)
        {
            if (text.Length == 0) return;
            nodes.Add(new Text { Value = text.ToString() });
            text.Clear();
        }

        private static Ref ParseRef(string source)
        {
            var m = Reference.Match(source);
            if (!m.Success || m.Length != source.Length) throw new InvalidOperationException("Bad reference " + source);
            return ToRef(m);
        }

        private static Ref ToRef(Match m)
        {
            return new Ref
            {
                Source = m.Value,
                Silent = m.Groups[1].Value == "!",
                Name = m.Groups[3].Value,
                Steps = m.Groups[4].Value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)
            };
        }

        private static void Render(IEnumerable<Node> nodes, VelocityContext context, TextWriter writer)
        {
            foreach (var node in nodes)
            {
                switch (node)
                {
                    case Text text:
                        writer.Write(text.Value);
                        break;
                    case Ref reference:
                        var value = Resolve(reference, context, out var found);
                        writer.Write(found && value != null ? value.ToString() : reference.Silent ? string.Empty : reference.Source);
                        break;
                    case ForEach loop:
                        if (!(Resolve(loop.List, context, out _) is IEnumerable items) || items is string) break;
                        var count = 0;
                        foreach (var item in items)
                        {
                            var scope = new VelocityContext(context);
                            scope.Put(loop.Variable, item);
                            scope.Put("velocityCount", ++count);
                            Render(loop.Body, scope, writer);
                        }

                        break;
                    case If branches:
                        var body = branches.Branches.FirstOrDefault(b => IsTrue(Resolve(b.Condition, context, out _)) != b.Negate).Body ?? branches.Else;
                        if (body != null) Render(body, context, writer);
                        break;
                }
            }
        }

        private static bool IsTrue(object value)
        {
            return value is bool b ? b : value != null;
        }

        private static object Resolve(Ref reference, VelocityContext context, out bool found)
        {
            found = context.TryGet(reference.Name, out var value);
            foreach (var step in reference.Steps)
            {
                if (!found || value == null) return found = false;
                found = TryStep(value, step, out value);
            }

            return found ? value : null;
        }

        private static bool TryStep(object target, string step, out object value)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            value = null;
            var type = target.GetType();
            if (step.EndsWith("()"))
            {
                var method = type.GetMethod(step.Substring(0, step.Length - 2), flags, null, Type.EmptyTypes, null);
                if (method == null) return false;
                value = method.Invoke(target, null);
                return true;
            }

            if (target is IDictionary dictionary && dictionary.Contains(step))
            {
                value = dictionary[step];
                return true;
            }

            var property = type.GetProperty(step, flags, null, null, Type.EmptyTypes, null);
            if (property == null) return false;
            value = property.GetValue(target);
            return true;
        }
    }
}
