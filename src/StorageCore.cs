/*
 * Marks a container as the network Core: on wake it fixes the container's inventory at 4x4, and on
 * start it makes sure the object's ZDO carries a persistent network id, which reading NetworkId
 * may also create. An id already on the ZDO is always reused; a fresh GUID is written only by the
 * ZDO owner, so peers end up sharing the owner's value. ToggleRange flips a visibility flag and
 * builds, once, a ground ring and a translucent wall at the configured network radius, both
 * parented to the Core.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagicStorageValheim
{
    public sealed class StorageCore : MonoBehaviour
    {
        /// <summary>
        /// ZDO string key holding the id; every peer reads the same key, so changing it leaves ids
        /// already saved under the old key unread.
        /// </summary>
        internal const string NetworkIdZdoKey = "magicstorage_network_id";

        LineRenderer _rangeLine;
        GameObject _fogWall;
        public Container Container => GetComponent<Container>();
        public bool RangeVisible { get; private set; }
        /// <summary>
        /// Every read goes through EnsureNetworkId and may therefore write a new id; an empty
        /// string means the id is not available yet.
        /// </summary>
        public string NetworkId => EnsureNetworkId();
        private ZNetView _nview;

        /// <summary>
        /// Returns the stored id, or writes a 32-hex-digit GUID ("N" format) when this peer owns
        /// the ZDO; any missing view, missing ZDO, lack of ownership or exception yields "", so a
        /// later call can try again.
        /// </summary>
        private string EnsureNetworkId()
        {
            try
            {
                if (_nview == null) _nview = GetComponent<ZNetView>();
                if (_nview == null || !_nview.IsValid()) return "";
                var zdo = _nview.GetZDO();
                if (zdo == null) return "";

                string id = zdo.GetString(NetworkIdZdoKey, "");
                if (!string.IsNullOrEmpty(id)) return id;

                // Only the ZDO owner may safely commit a new persistent network id.
                if (!_nview.IsOwner())
                    AccessTools.Method(typeof(ZNetView), "ClaimOwnership", Type.EmptyTypes)?
                        .Invoke(_nview, null);
                if (!_nview.IsOwner()) return "";

                // Read again after claiming ownership so that an id now present on the ZDO is kept
                // rather than replaced by a second GUID.
                id = zdo.GetString(NetworkIdZdoKey, "");
                if (!string.IsNullOrEmpty(id)) return id;

                id = Guid.NewGuid().ToString("N");
                zdo.Set(NetworkIdZdoKey, id);
                return id;
            }
            catch (Exception e)
            {
                MagicStoragePlugin.Log.LogWarning("v1.1.2: could not initialize Core network id: " + e.Message);
                return "";
            }
        }

        public void ToggleRange()
        {
            // The flag flips before the renderers are built, and EnsureRangeRenderer reads it, so
            // the first toggle shows them at once.
            RangeVisible = !RangeVisible;
            EnsureRangeRenderer();
            if (_rangeLine != null) _rangeLine.enabled = RangeVisible;
            if (_fogWall != null) _fogWall.SetActive(RangeVisible);
        }

        void EnsureRangeRenderer()
        {
            // Both objects are built only once and sample NetworkRadius now; nothing here rebuilds
            // them if the radius changes later.
            if (_rangeLine != null) return;
            var line = new GameObject("MagicStorageRange");
            line.transform.SetParent(transform, false);
            _rangeLine = line.AddComponent<LineRenderer>();
            _rangeLine.useWorldSpace = false;
            _rangeLine.loop = true;
            _rangeLine.widthMultiplier = 0.08f;
            _rangeLine.positionCount = 96;
            _rangeLine.material = new Material(Shader.Find("Sprites/Default"));
            _rangeLine.startColor = new Color(0.15f, 0.65f, 0.85f, 0.65f);
            _rangeLine.endColor = new Color(0.15f, 0.65f, 0.85f, 0.65f);
            float r = MagicStoragePlugin.NetworkRadius.Value;
            for (int i = 0; i < _rangeLine.positionCount; i++)
            {
                // Points are 2π/96 apart and loop closes the ring; point 24, for example, sits at
                // (0, 0.12, r) in local space.
                float a = i * Mathf.PI * 2f / _rangeLine.positionCount;
                _rangeLine.SetPosition(i, new Vector3(Mathf.Cos(a) * r, 0.12f, Mathf.Sin(a) * r));
            }
            _rangeLine.enabled = RangeVisible;

            // Semi-transparent boundary wall at the network radius.
            _fogWall = new GameObject("MagicStorageRangeFogWall");
            _fogWall.transform.SetParent(transform, false);
            var fogFilter = _fogWall.AddComponent<MeshFilter>();
            var fogRenderer = _fogWall.AddComponent<MeshRenderer>();
            const int Steps = 96;
            // A bottom and a top vertex per step, with step 96 repeating step 0's position so u
            // runs 0..1 without a seam: 97 × 2 = 194 vertices and 96 quads × 6 = 576 indices.
            Vector3[] verts = new Vector3[(Steps + 1) * 2];
            Vector2[] uvs = new Vector2[verts.Length];
            int[] tris = new int[Steps * 6];
            for (int i = 0; i <= Steps; i++)
            {
                float t = i / (float)Steps;
                float a = t * Mathf.PI * 2f;
                float x = Mathf.Cos(a) * r;
                float z = Mathf.Sin(a) * r;
                verts[i * 2] = new Vector3(x, 0.15f, z);
                verts[i * 2 + 1] = new Vector3(x, 5.5f, z);
                uvs[i * 2] = new Vector2(t, 0f);
                uvs[i * 2 + 1] = new Vector2(t, 1f);
                if (i < Steps)
                {
                    int v = i * 2;
                    int ti = i * 6;
                    // Each quad is two triangles; for i = 0 they are (0,1,2) and (2,1,3), even
                    // indices at the bottom and odd ones at the top.
                    tris[ti] = v; tris[ti + 1] = v + 1; tris[ti + 2] = v + 2;
                    tris[ti + 3] = v + 2; tris[ti + 4] = v + 1; tris[ti + 5] = v + 3;
                }
            }
            var fogMesh = new Mesh { name = "MagicStorageRangeFogMesh", vertices = verts, uv = uvs, triangles = tris };
            fogMesh.RecalculateNormals();
            fogMesh.RecalculateBounds();
            fogFilter.sharedMesh = fogMesh;
            var fogShader = Shader.Find("Sprites/Default");
            var fogMat = new Material(fogShader)
            {
                color = new Color(0.10f, 0.48f, 0.62f, 0.105f)
            };
            fogRenderer.material = fogMat;
            fogRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fogRenderer.receiveShadows = false;
            _fogWall.SetActive(RangeVisible);
        }

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // A missing Container passes a null inventory on to the sizer.
            InventorySizer.SetSize(Container?.GetInventory(), 4, 4);
        }
        void Start()
        {
            // The return value is ignored; the call only serves to create and persist the id once
            // the network view has had time to initialise.
            EnsureNetworkId();
        }
    }
}
