// Stand-in for the Unity engine (UnityEngine.dll), written from the plug-in's calls only: a mesh
// can give up its CPU copy. After UploadMeshData(true) the mesh is no longer readable
// (isReadable false); its vertex count and bounds stay known.
namespace UnityEngine
{
    public partial class Mesh
    {
        bool m_Unreadable;

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) m_Unreadable = true;
        }
    }
}
