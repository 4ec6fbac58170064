/*
 * Declares three enums and a generic try-parse delegate that returns whether a name parsed, giving
 * the button through an out parameter.
 */
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Integration
{
    public enum CommandGate { Allowed, AuthorityNotReady, NotAdmin, CheatOff }
    public enum LoreRoute { Help, Lore, Reference, Tier, Inspect, TheftStatus, TheftRecover, Spawn, Purge, Effects, Karma }
    public enum LoreTab { Mutations, Modifiers, Aspects, Difficulty }
    public delegate bool PadButtonParser<T>(string name, out T button);
}
