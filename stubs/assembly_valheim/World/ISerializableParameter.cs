// Stand-in for the game (Valheim): plain. ISerializableParameter, an RPC argument that writes and reads itself.
public interface ISerializableParameter
{
    void Serialize(ref ZPackage pkg);

    void Deserialize(ref ZPackage pkg);
}
