// Stand-in for the game (Valheim): plain. IMonoUpdater, a component that the game's own update loop drives.
public interface IMonoUpdater
{
}
