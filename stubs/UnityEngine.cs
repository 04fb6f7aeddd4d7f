// Stand-in for the UnityEngine engine namespace, which is not rebuilt: ModLoader names it but calls nothing in it.
namespace UnityEngine
{
}
