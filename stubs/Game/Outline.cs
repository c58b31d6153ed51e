// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the plug-in's calls
// only: the outline effect's namespace, cakeslice (an outline per object and the camera's effect).
using UnityEngine;

namespace cakeslice
{
    /// <summary>Outlines one object's mesh.</summary>
    public partial class Outline : MonoBehaviour
    {
        public MeshFilter meshFilter;
        public MeshRenderer meshRenderer;
    }

    /// <summary>The camera's outline pass and its line colour.</summary>
    public partial class OutlineEffect : MonoBehaviour
    {
        public Color lineColor1;
    }
}
