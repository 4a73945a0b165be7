/*
 * Parses the words of the tarn console command, sends each subcommand to Plugin or ClearBeds, and
 * returns the text that Plugin or ClearBeds gives, or a usage line. Numeric words go through Num,
 * which reads them as invariant-culture floats and uses a default for a word that is missing. A
 * word that is present but malformed makes the subcommand answer with its usage line instead of
 * acting.
 */
using System.Globalization;
using UnityEngine;

namespace TelmeVex.Tarn
{
    /// <summary>The `tarn` console command: each subcommand answers with the text its method returns.</summary>
    internal static class TarnCommand
    {
        private const string Usage = "tarn here [radius] [margin] | at X Z RADIUS MARGIN | list [max] | remove <name|all> | reload | depth <value> | clearbeds <lake|all> [confirm]";
        private const float Radius = 100f, Margin = 0.5f;

        internal static void Register() => new Console.ConsoleCommand("tarn", "lakes: " + Usage, Run);

        internal static string Run(string[] a)
        {
            // An empty argument array becomes the empty word, which falls to the default usage
            // reply like any unknown subcommand.
            switch (a.Length > 0 ? a[0].ToLowerInvariant() : "")
            {
                case "here":
                    if (!Num(a, 1, Radius, out float radius) || !Num(a, 2, Margin, out float margin)) return "usage: tarn here [radius] [margin]";
                    if (!Plugin.ListenerPosition(out Vector3 p)) return "tarn here: there is no player here";
                    return Plugin.Here(p, radius, margin);
                case "at":
                    // The length check makes all four numbers required, so the 0 fallbacks here
                    // never take effect.
                    if (a.Length < 5 || !Num(a, 1, 0f, out float x) || !Num(a, 2, 0f, out float z) || !Num(a, 3, 0f, out radius) || !Num(a, 4, 0f, out margin))
                        return "usage: tarn at X Z RADIUS MARGIN";
                    return Plugin.Here(new Vector3(x, 0f, z), radius, margin);
                case "list":
                    // With no word the limit is 1000000, and values below 1 are rejected. The cast
                    // truncates, so "2.7" lists at most 2.
                    if (!Num(a, 1, 1000000f, out float max) || max < 1) return "usage: tarn list [max]";
                    return Plugin.List((int)max);
                case "remove":
                    return a.Length < 2 ? "usage: tarn remove <name|all>" : Plugin.Remove(a[1]);
                case "reload":
                    return Plugin.Reload();
                case "depth":
                    if (a.Length < 2 || !Num(a, 1, 0f, out float scale)) return "usage: tarn depth <value> (how deep the water looks, as a share of its real depth)";
                    Plugin.DepthScale.Value = scale;
                    int n = Plugin.Reapply();
                    // The reply reads the setting back through ConfigSync.Get rather than echoing
                    // scale. n is the count that Reapply returns.
                    return $"tarn depth: {ConfigSync.Get(Plugin.DepthScale):0.##} x the real depth, {n} water volume(s) updated";
                case "clearbeds":
                    // A missing lake name is passed as null. Only the exact third word "confirm",
                    // in any letter case, counts as confirmation.
                    return ClearBeds.Command(a.Length > 1 ? a[1] : null, a.Length > 2 && a[2].ToLowerInvariant() == "confirm");
                default:
                    return "usage: " + Usage;
            }
        }

        /// <summary>Word i as a number in invariant culture, or fallback where there is no word i.</summary>
        private static bool Num(string[] a, int i, float fallback, out float v)
        {
            v = fallback;
            // Short-circuit: a missing word returns true and keeps the fallback. A present word
            // that does not parse returns false, and TryParse leaves v at 0.
            return a.Length <= i || float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}
