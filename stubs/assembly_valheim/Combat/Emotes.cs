// Stand-in for the game (Valheim): plain.
using System;

public enum Emotes
{
}

public class Emote : Attribute
{
}
