// Stand-in for the Unity engine (TextMeshPro: TMPro.TMP_Dropdown): plain.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
    }
}
