// Stand-in for the Path of Valheiman add-on: companions that die leave a gravestone that remembers
// its owner, where they can be brought back.
using UnityEngine;

namespace PassiveTree
{
    public static class Resurrection
    {
        public class Grave : MonoBehaviour
        {
            private ZNetView m_nview;
            private void Awake() { m_nview = GetComponent<ZNetView>(); }
            public long Owner => m_nview.GetZDO().GetLong("pt.grave.owner", 0L);
            public string Companion => m_nview.GetZDO().GetString("pt.grave.name", "");
        }

        /// <summary>A dead companion's gravestone, owned by the player whose companion it was.</summary>
        public static Grave PlaceGrave(Vector3 position, long ownerID, string companion)
        {
            var go = new GameObject("pt_grave");
            go.transform.position = position;
            go.AddComponent<ZNetView>().GetZDO().Set("pt.grave.owner", ownerID);
            go.GetComponent<ZNetView>().GetZDO().Set("pt.grave.name", companion);
            return go.AddComponent<Grave>();
        }
    }
}
