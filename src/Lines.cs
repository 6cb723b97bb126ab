/*
 * Holds static pools of short spoken lines grouped by kind of speaker. Pick returns a random entry
 * from whichever pool it is given.
 */
using System;

namespace EndOfTheWorld;

internal static class Lines
{
    /// <summary>
    /// The int overload of UnityEngine.Random.Range excludes its maximum, so each index from 0 to
    /// Length - 1 is equally likely. The array passed in must not be empty.
    /// </summary>
    public static string Pick(string[] from) => from[UnityEngine.Random.Range(0, from.Length)];

    public static readonly string[] Rioter = { "Take everything!", "It's all ours now!", "Nobody's coming to save us!", "Burn it down!", "Get the windows!", "The cops can't stop all of us!", "Grab the food!", "This town is finished!", "Who's next?", "Get out of my way!" };
    public static readonly string[] Killer = { "There you are.", "Run. It's more fun.", "Nobody's counting anymore.", "Your turn.", "We saw you come out.", "This is our town now.", "Keep running.", "I can hear you breathing.", "Should have stayed inside." };
    public static readonly string[] Survivor = { "Stay back! We've got guns!", "Hold the line!", "They're coming over the wall!", "Reload, reload!", "Don't let them in!", "We're not dying here!", "Watch the left side!", "Here they come again!" };
    public static readonly string[] SurvivorCalm = { "You need supplies? We can trade.", "We've got ammo if you've got cash.", "Hey! Over here. We're friendly.", "Help us hold out tonight and we'll owe you.", "Got any food? We'll pay.", "Keep your hands where I can see them." };
    public static readonly string[] Begging = { "Please, help me!", "They're right behind me!", "Don't leave me out here!", "I can't find my family!", "Let me in, please!" };
    public static readonly string[] Ally = { "I've got your back.", "Right behind you.", "Where to, boss?", "Let them come.", "Stay close." };
    public static readonly string[] Cop = { "Martial law is in effect!", "Get off the street!", "Hands where I can see them!", "Curfew starts at nine!", "Move along!" };
}
