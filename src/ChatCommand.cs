/*
 * Scans the server's chat-message events each frame for the !siege family of commands. Each one is
 * passed to SiegeDirector, except !siegehelp, which is answered here. The Harmony prefix runs
 * before ChatMessageSystem.OnUpdate, times the scan with Prof and does nothing while the plugin is
 * off. Check returns until the server world is found. It tests commands in a fixed order, so exact
 * matches and the longer prefixes are tried before the bare !siege. Help builds a command list
 * filtered by settings and admin rights.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;

namespace CastleSieges;

// Runs every frame while the chat system updates, to notice new chat commands.
[HarmonyPatch(typeof(ChatMessageSystem), "OnUpdate")]
internal static class ChatCommand
{
    private static void Prefix()
    {
        if (Plugin.Off) return;
        var t = Prof.Start();
        try { Check(); }
        finally { Prof.Stop("chat hook (every frame)", t); Prof.AddToFrame(t); }
    }

    private static void Check()
    {
        try
        {
            // Until the world named Server exists, no query can run, so the frame is skipped.
            if (!Ecs.FindServerWorld()) return;

            foreach (var entity in Ecs.Query(Ecs.RO<ChatMessageEvent>(), Ecs.RO<FromCharacter>()))
            {
                var msg = Ecs.Read<ChatMessageEvent>(entity);
                // Trimming lets "  !siegehelp " match the exact-equality checks below.
                var text = msg.MessageText.ToString().Trim();
                if (text.Equals("!siegehelp", StringComparison.OrdinalIgnoreCase) ||
                    text.Equals("!siege help", StringComparison.OrdinalIgnoreCase))
                {
                    Help(Ecs.Read<FromCharacter>(entity).User);
                    continue;
                }
                // This must come before the bare !siege check, which would otherwise take
                // "!siegestop" and skip it for failing the word-boundary rule.
                if (text.StartsWith("!siegestop", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(10) drops the ten characters of "!siegestop", so "!siegestop all"
                    // passes "all" and "!siegestop" passes an empty string.
                    SiegeDirector.RequestStop(Ecs.Read<FromCharacter>(entity).User, text.Substring(10).Trim());
                    continue;
                }
                if (text.Equals("!siegeoptout", StringComparison.OrdinalIgnoreCase) ||
                    text.Equals("!siegeoptin", StringComparison.OrdinalIgnoreCase))
                {
                    // The second argument is true for opting out and false for opting back in.
                    SiegeDirector.RequestOptOut(Ecs.Read<FromCharacter>(entity).User,
                        text.Equals("!siegeoptout", StringComparison.OrdinalIgnoreCase));
                    continue;
                }
                if (text.StartsWith("!siegemsg", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(9) drops "!siegemsg", so "!siegemsg off" passes "off".
                    SiegeDirector.RequestMessages(Ecs.Read<FromCharacter>(entity).User,
                        text.Substring(9).Trim());
                    continue;
                }
                if (text.StartsWith("!siege", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "!siege dracula" gives " dracula", which starts with a space,
                    // so "dracula" is passed on. "!siegexyz" gives "xyz" and is ignored.
                    var arg = text.Length > 6 ? text.Substring(6) : "";
                    // require a word boundary: "!siege" or "!siege <faction>", not "!siegexyz"
                    if (arg.Length > 0 && !char.IsWhiteSpace(arg[0])) continue;
                    SiegeDirector.RequestSiege(Ecs.Read<FromCharacter>(entity).User, arg.Trim());
                }
            }
        }
        catch (Exception e)
        {
            // An exception ends this frame's scan, so messages after the failing one are not
            // handled in this pass.
            Plugin.L.LogWarning($"PVESieges: chat command check failed: {e.Message}");
        }
    }

    private static void Help(Entity user)
    {
        // The sender's user entity may be gone by the time the message is read, and then nothing
        // is sent.
        if (!Ecs.EM.Exists(user)) return;
        var userData = Ecs.Read<User>(user);
        bool cmd = Settings.B("ChatCommand");
        // Players may use the command only if ChatCommand is on, and then admins always may, while
        // others may only when ChatCommandAdminOnly is off.
        bool canUse = cmd && (!Settings.B("ChatCommandAdminOnly")
                              || userData.IsAdmin);
        bool isAdmin = cmd && userData.IsAdmin;

        var lines = new List<string> { "<color=#c0392b>[Castle Siege]</color> Commands:" };
        lines.Add("!siegemsg [on|off] - show or hide raid messages for yourself");
        if (Settings.B("AllowOptOut"))
            lines.Add("!siegeoptout / !siegeoptin - your clan gets no raids / gets them again");
        if (canUse)
        {
            lines.Add("!siege [faction] - call a siege on your castle (stand near your heart)");
            lines.Add("!siegestop - end the siege on your castle (or the nearest one)");
        }
        // Admins get the faction list inside their block, and the else branch gives it to other
        // permitted users, so it is listed at most once.
        if (isAdmin)
        {
            lines.Add("!siege all [faction] - a siege on every castle whose clan is online");
            lines.Add("!siege [all] [faction] <number> - that many raiders in every wave (max 200)");
            lines.Add("!siegestop all - end every siege");
            lines.Add("!siege terrain - a map of the ground round you, in the server log (testing)");
            lines.Add("!siege pieces - the castle pieces within 4 m of you and how the raid sees them (testing)");
            lines.Add("!siege vfx [name|id] - show the heart-lost effect (or crimsonnova, bloodsoul, feeddracula, ringofblood, fountain)");
            lines.Add("Factions: " + string.Join(", ", Sheets.Factions.Select(f => f.Id)));
        }
        else if (canUse)
            lines.Add("Factions: " + string.Join(", ", Sheets.Factions.Select(f => f.Id)));
        lines.Add("!siegehelp - this list");

        // Each line is sent as its own system message, and only to the user who asked.
        foreach (var line in lines)
        {
            FixedString512Bytes msg = new FixedString512Bytes(line);
            ServerChatUtils.SendSystemMessageToClient(Ecs.EM, userData, ref msg);
        }
    }
}
