/*
 * Checks the cheat settings end to end and throws InvalidOperationException with a message at the
 * first failed check: the option list for each build kind, a JSON round trip, the cheats page of a
 * SettingsWindow, and the final game arguments.
 */
using System;
using System.Linq;

namespace EnchantedArmsPC {
    static class CheatsSelfTests {
        static void Check(bool condition,string message) { if(!condition) throw new InvalidOperationException(message); }
        internal static void Run() {
            Preferences cheats=new Preferences { InfiniteHealth=true, NoRandomBattles=true };
            string[] current=cheats.CheatArguments(true);
            // With HP and no-encounters on and EP off, the current build gets one option per
            // cheat, with a --no- prefix on the cheat left off, three in all.
            Check(current.Contains("--ea_cheat_infinite_hp") && current.Contains("--no-ea_cheat_infinite_ep") && current.Contains("--ea_cheat_no_encounters") && current.Length==3,"Cheat options do not follow the chosen cheats");
            // Older native executables reject options they do not know.
            Check(cheats.CheatArguments(false).Length==0,"Cheat options reached an older native build");
            Preferences loaded=Program.Json.Deserialize<Preferences>(Program.Json.Serialize(cheats));
            Check(loaded.InfiniteHealth && !loaded.InfiniteEnergy && loaded.NoRandomBattles,"Cheats did not persist");
            using(SettingsWindow settings=new SettingsWindow(cheats,false,false,SettingsPage.Cheats)) {
                settings.ReadValues();
                Check(settings.Settings.InfiniteHealth && !settings.Settings.InfiniteEnergy && settings.Settings.NoRandomBattles,"Cheats page lost the chosen cheats");
            }
            // The game gets cheat options exactly when the native build in use is the current one.
            bool currentNative=!Program.NativeUpdateRequired(Program.NativeDirectory);
            string[] game=Program.GameArguments(cheats,"test.log",null);
            Check(game.Any(argument => argument.Contains("ea_cheat_"))==currentNative && game.Contains("--ea_cheat_infinite_hp")==currentNative,"Game cheat options ignore the native build in use");
        }
    }
}
