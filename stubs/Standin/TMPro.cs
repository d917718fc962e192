// Stand-in for TextMeshPro (TMPro): the font asset the plug-in reads its IMGUI fonts from. A plain stand-in.
using UnityEngine;

namespace TMPro
{
    public partial class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile;
    }
}
