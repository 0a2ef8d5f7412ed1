// Stand-in for the game (Valheim): plain. Emotes, the player's emotes; Emote, the attribute that marks one as one-shot or looping.
using System;

public enum Emotes
{
    None
}

[AttributeUsage(AttributeTargets.Field)]
public class Emote : Attribute
{
    public bool OneShot = true;
}
