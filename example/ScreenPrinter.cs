// Prints what the screen would show: every active object, indented under its parent, with its
// texts, image sprites, input field, toggle state, the pet's screen point and turn about Y, the
// animator's last trigger and the sound playing.
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Walks ExampleApp.ActiveObjects in its order, roots first and depth first, and writes one
    /// line per object.
    /// </summary>
    public static class ScreenPrinter
    {
        public static string Print()
        {
            var text = new StringBuilder();
            foreach (var go in ExampleApp.ActiveObjects())
            {
                int depth = 0;
                // Depth comes from climbing parents: a root gets 0 and its child 1, so two spaces.
                for (var t = go.transform.parent; t != null; t = t.parent) depth++;
                text.Append(' ', depth * 2).Append(go.name).Append(Describe(go)).Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// Rounds to a whole number with no decimals, so 539.6 prints as "540".
        /// </summary>
        static string F(float f) => f.ToString("0", CultureInfo.InvariantCulture);

        static string Describe(GameObject go)
        {
            var s = new StringBuilder();
            // Each matching component adds its own part, so an object with both an Image and a
            // Toggle prints both, in component order.
            foreach (var c in go.GetComponents<Component>())
                switch (c)
                {
                    case Text t: s.Append(" \"").Append(t.text.Replace("\n", "\\n")).Append('"'); break;
                    // A sprite with an empty name prints as "web image WxH" from its rect size; a
                    // named one prints its name.
                    case Image i: s.Append(" [").Append(i.sprite == null ? "no sprite" : i.sprite.name != "" ? i.sprite.name : $"web image {i.sprite.rect.width}x{i.sprite.rect.height}").Append(']'); break;
                    case InputField f:
                        s.Append(" field \"").Append(f.text).Append("\" at (").Append(F(f.transform.position.x)).Append(", ").Append(F(f.transform.position.y)).Append(')');
                        break;
                    case Toggle t: s.Append(t.isOn ? " on" : " off"); break;
                    case BasePetBehaviour p:
                        var point = Camera.main.WorldToScreenPoint(p.transform.position);
                        s.Append(" pet at (").Append(F(point.x)).Append(", ").Append(F(point.y)).Append(") turned ").Append(F(p.transform.eulerAngles.y));
                        break;
                    case Animator a:
                        // Prints "resting" when layer 0 is in the animator's rest state; otherwise
                        // it prints the last trigger set.
                        s.Append(a.GetCurrentAnimatorStateInfo(0).IsName(a.restState) ? " resting" : " plays trigger " + a.lastTrigger);
                        break;
                    // The guard means a silent AudioSource adds nothing to the line.
                    case AudioSource a when a.isPlaying: s.Append(" playing ").Append(a.clip.name); break;
                    // LoadingIcon adds only the word "loading", nothing about its images.
                    case LoadingIcon l: s.Append(" loading"); break;
                }
            return s.ToString();
        }
    }
}
