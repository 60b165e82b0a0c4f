// The input commands, one a line: the parent's messages to PlatForm with their text, taps, drags,
// clicks on named UI elements, typing, buttons, waiting and printing the screen.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Turns one text line into one call on ExampleApp, then blocks until the parent's UI thread
    /// has caught up, so the next line sees the result of this one.
    /// </summary>
    public sealed class Commands
    {
        public const string Help =
            "GetPetList|GetPropDataList|GetStudentPetInfo|GetStudentHealthRecord|SetMode <text>  the parent's message to PlatForm\n" +
            "tap X Y | drag X1 Y1 X2 Y2  a finger at screen points      click NAME [N]  the N-th (from 0) active NAME\n" +
            "type TEXT  into the visible field, then leave it           button NAME  e.g. Cancel (Android's back key)\n" +
            "wait SECONDS | print | # comment";
        /// <summary>
        /// These verbs are checked before the switch, so they win over any other verb; the rest of
        /// the line is passed to PlatForm unchanged as the message text.
        /// </summary>
        static readonly string[] ParentMessages = { "GetPetList", "GetPropDataList", "GetStudentPetInfo", "GetStudentHealthRecord", "SetMode" };

        readonly ExampleApp app;

        public Commands(ExampleApp app) { this.app = app; }

        /// <summary>
        /// The invariant culture makes "1.5" parse with a dot whatever the machine's locale.
        /// </summary>
        static float N(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Runs one command line; an unknown command throws.</summary>
        public void Run(string line)
        {
            line = line.Trim();
            // Blank and comment lines return before WaitIdle, so they cost no waiting.
            if (line.Length == 0 || line.StartsWith("#")) return;
            int space = line.IndexOf(' ');
            // For "drag 10 20 300 40" verb is "drag" and rest is "10 20 300 40"; for "type hello
            // world" rest keeps "hello world" whole, inner space included.
            string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            // RemoveEmptyEntries keeps double spaces from making empty words; a command with too
            // few words throws IndexOutOfRangeException here.
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (ParentMessages.Contains(verb)) app.Send(verb, rest);
            else switch (verb)
                {
                    case "tap": app.Tap(new Vector2(N(words[0]), N(words[1]))); break;
                    case "drag": app.Drag(new Vector2(N(words[0]), N(words[1])), new Vector2(N(words[2]), N(words[3]))); break;
                    case "click": app.Click(words[0], words.Length > 1 ? int.Parse(words[1]) : 0); break;
                    case "type": app.Type(rest); break;
                    case "button": app.Button(rest); break;
                    case "wait": app.Wait(N(rest)); break;
                    case "print": Console.Write("---- screen ----\n" + ScreenPrinter.Print() + "----------------\n"); break;
                    default: throw new ArgumentException("Unknown command. Commands:\n" + Help);
                }
            // Posted runnables have run before the next command; WaitIdle gives up after 5
            // seconds.
            app.Parent.WaitIdle();
        }
    }
}
