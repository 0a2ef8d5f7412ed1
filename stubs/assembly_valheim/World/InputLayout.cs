// Stand-in for the game (Valheim): plain. InputLayout, the gamepad button layouts.
public enum InputLayout
{
    Default,
    Alternative1,
    Alternative2
}
