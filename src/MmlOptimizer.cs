using System;
using System.Collections.Generic;
using System.Linq;

namespace Solrivik
{
    /// <summary>
    /// Shortens the MML of one part, as Mml writes it, without changing what Mml.Parse reads from
    /// it. Parse starts every part at volume 8, octave 4 and length 4, and the optimizer starts
    /// from the same state.
    /// </summary>
    public class MmlOptimizer
    {
        /// <summary>
        /// One command: its name ("c+", "r", "v", "&lt;", ...), the digits after it and a dot.
        /// </summary>
        private class Command
        {
            public string Name = "";
            public string Value = "";
            public bool IsDotted;

            public bool IsNoteOrRest => "abcdefgr".Contains(Name[0]);

            public override string ToString()
            {
                return Name + Value + (IsDotted ? "." : "");
            }
        }

        private readonly string mml;

        public MmlOptimizer(string mml)
        {
            this.mml = mml;
        }

        public string Execute()
        {
            var commands = UseDefaultLength(DropRepeatedState(Split(mml)));
            return String.Concat(commands);
        }

        /// <summary>
        /// Cuts the text into commands. A character that starts no known command becomes a
        /// command of its own, so it is written back as it was.
        /// </summary>
        private static List<Command> Split(string mml)
        {
            var commands = new List<Command>();
            for (var i = 0; i < mml.Length;)
            {
                var command = new Command() { Name = mml[i].ToString() };
                i++;
                if ("abcdefgnrvtol".Contains(command.Name))
                {
                    if ("abcdefg".Contains(command.Name) && i < mml.Length && (mml[i] == '+' || mml[i] == '-'))
                    {
                        command.Name += mml[i];
                        i++;
                    }
                    while (i < mml.Length && Char.IsDigit(mml[i]))
                    {
                        command.Value += mml[i];
                        i++;
                    }
                    if ("abcdefgnrl".Contains(command.Name[0]) && i < mml.Length && mml[i] == '.')
                    {
                        command.IsDotted = true;
                        i++;
                    }
                }
                commands.Add(command);
            }
            return commands;
        }

        /// <summary>
        /// Drops "v", "o" and "l" commands that set the value already in force, and a tie before a
        /// rest, since neighbouring rests join anyway. A run of octave commands becomes the
        /// shortest of nothing, "&lt;"/"&gt;" steps and "o"+octave.
        /// </summary>
        private static List<Command> DropRepeatedState(List<Command> commands)
        {
            var result = new List<Command>();
            var volume = "8";
            var octave = 4;
            var length = "4";
            for (var i = 0; i < commands.Count; i++)
            {
                var command = commands[i];
                if (command.Name == "<" || command.Name == ">" || command.Name == "o")
                {
                    var target = octave;
                    for (; i < commands.Count && (commands[i].Name == "<" || commands[i].Name == ">" || commands[i].Name == "o"); i++)
                    {
                        if (commands[i].Name == "<")
                        {
                            target--;
                        }
                        else if (commands[i].Name == ">")
                        {
                            target++;
                        }
                        else
                        {
                            target = Int32.Parse(commands[i].Value);
                        }
                    }
                    i--;
                    // "o" takes no sign, so a negative octave is only reachable by steps.
                    if (target >= 0 && 1 + target.ToString().Length < Math.Abs(target - octave))
                    {
                        result.Add(new Command() { Name = "o", Value = target.ToString() });
                    }
                    else
                    {
                        for (var j = 0; j < Math.Abs(target - octave); j++)
                        {
                            result.Add(new Command() { Name = target < octave ? "<" : ">" });
                        }
                    }
                    octave = target;
                }
                else if (command.Name == "v")
                {
                    if (command.Value != volume)
                    {
                        result.Add(command);
                    }
                    volume = command.Value;
                }
                else if (command.Name == "l")
                {
                    if (command.Value + (command.IsDotted ? "." : "") != length)
                    {
                        result.Add(command);
                    }
                    length = command.Value + (command.IsDotted ? "." : "");
                }
                else if (command.Name == "&" && i + 1 < commands.Count && commands[i + 1].Name == "r")
                {
                    continue;
                }
                else
                {
                    result.Add(command);
                }
            }
            return result;
        }

        /// <summary>
        /// Sets the default length to the one that saves the most characters and leaves it out of
        /// those notes and rests. Skipped when any note or rest already relies on the default,
        /// which "n" notes always do, or when an "l" is already there.
        /// </summary>
        private static List<Command> UseDefaultLength(List<Command> commands)
        {
            if (commands.Any(c => c.Name == "l" || c.Name == "n" || (c.IsNoteOrRest && c.Value == "")))
            {
                return commands;
            }
            // Length 4 is already the default, so it needs no "l" command.
            var best = commands
                .Where(c => c.IsNoteOrRest)
                .GroupBy(c => c.Value)
                .Select(g => new { Length = g.Key, Saving = g.Count() * g.Key.Length - (g.Key == "4" ? 0 : 1 + g.Key.Length) })
                .OrderByDescending(g => g.Saving)
                .FirstOrDefault();
            if (best == null || best.Saving <= 0)
            {
                return commands;
            }

            var result = new List<Command>();
            if (best.Length != "4")
            {
                result.Add(new Command() { Name = "l", Value = best.Length });
            }
            foreach (var command in commands)
            {
                if (command.IsNoteOrRest && command.Value == best.Length)
                {
                    result.Add(new Command() { Name = command.Name, IsDotted = command.IsDotted });
                }
                else
                {
                    result.Add(command);
                }
            }
            return result;
        }
    }
}
