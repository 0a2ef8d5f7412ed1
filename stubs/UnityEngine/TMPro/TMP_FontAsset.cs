// Stand-in for the Unity engine (TextMeshPro: TMPro.TMP_FontAsset): plain. There is no glyph table,
// so every character counts as present.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            return true;
        }
    }
}
