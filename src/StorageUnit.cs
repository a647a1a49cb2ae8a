/*
 * Gives a container five upgrade tiers, each with its own grid size, tint and cost, and keeps its
 * inventory grid and look in step with the tier stored on its ZDO. The tier is read on start and
 * rechecked every half second, so tiers written by another peer are also picked up. ApplyTier
 * resizes while keeping items, then recolours and records the applied tier. TryUpgrade checks and
 * takes the local player's materials, writes the next tier and applies it;
 * BuildUpgradeRefundRequirements sums all paid steps for deconstruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagicStorageValheim
{
    public sealed class StorageUnit : MonoBehaviour
    {
        /// <summary>
        /// Values read under this key are clamped to 0..4, so an out-of-range stored value shows as
        /// the nearest tier.
        /// </summary>
        internal const string TierZdoKey = "magicstorage_unit_tier";

        private sealed class TierDef
        {
            public string Name; public int Width; public int Height; public Color Color; public Color Emission;
            public UpgradeCost[] UpgradeCosts;
        }
        private sealed class UpgradeCost { public string Prefab, Display; public int Amount; public UpgradeCost(string prefab, string display, int amount) { Prefab = prefab; Display = display; Amount = amount; } }

        /// <summary>
        /// The index is the stored tier; each entry's UpgradeCosts is the price of reaching it from
        /// the tier before, so tier 0 costs nothing. Capacities run 18, 27, 40, 54 and 70 slots.
        /// </summary>
        static readonly TierDef[] Tiers = new[]
        {
            new TierDef { Name = "Basic",       Width = 6, Height = 3, Color = new Color(0.24f,0.16f,0.09f,1f),  Emission = new Color(0,0,0,1), UpgradeCosts = Array.Empty<UpgradeCost>() },
            new TierDef { Name = "Bronze",      Width = 9, Height = 3, Color = new Color(0.46f,0.27f,0.12f,1f), Emission = new Color(0.055f,0.026f,0.008f,1), UpgradeCosts = new[]{ new UpgradeCost("Bronze","Bronze",1), new UpgradeCost("FineWood","Fine Wood",10) } },
            new TierDef { Name = "Iron",        Width = 8, Height = 5, Color = new Color(0.22f,0.23f,0.24f,1f), Emission = new Color(0.012f,0.015f,0.018f,1), UpgradeCosts = new[]{ new UpgradeCost("Iron","Iron",3), new UpgradeCost("ElderBark","Ancient Bark",10) } },
            new TierDef { Name = "Silver",      Width = 9, Height = 6, Color = new Color(0.58f,0.64f,0.69f,1f), Emission = new Color(0.035f,0.055f,0.070f,1), UpgradeCosts = new[]{ new UpgradeCost("Silver","Silver",2), new UpgradeCost("Obsidian","Obsidian",5) } },
            new TierDef { Name = "Black Metal", Width =10, Height = 7, Color = new Color(0.075f,0.070f,0.095f,1f), Emission = new Color(0.020f,0.018f,0.045f,1), UpgradeCosts = new[]{ new UpgradeCost("BlackMetal","Black Metal",5), new UpgradeCost("FineWood","Fine Wood",10) } },
        };

        ZNetView _nview;
        /// <summary>
        /// -1 means no tier applied yet; failed ZDO reads fall back to this value, and Update
        /// compares against it to detect a changed tier.
        /// </summary>
        int _appliedTier = -1;
        float _nextTierCheck;
        /// <summary>
        /// Throttles dimension log lines to one per 20 s, shared by all three outcomes that log.
        /// </summary>
        float _nextDimensionLog;

        public Container Container => GetComponent<Container>();
        /// <summary>
        /// These read the ZDO on every access; TierName and Capacity clamp again so the index
        /// always stays inside Tiers.
        /// </summary>
        public int Tier => ReadTier();
        public string TierName => Tiers[Mathf.Clamp(ReadTier(), 0, Tiers.Length - 1)].Name;
        public int Capacity { get { var t = Tiers[Mathf.Clamp(ReadTier(), 0, Tiers.Length - 1)]; return t.Width * t.Height; } }

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        void Start()
        {
            // If the ZDO is not ready, the grid keeps its loaded size and Update retries after
            // 0.25 s.
            if (TryReadTier(out int tier)) ApplyTier(tier);
            else
            {
                _nextTierCheck = Time.unscaledTime + 0.25f;
                MagicStoragePlugin.Log.LogInfo("v1.4.5 Storage Unit resize deferred: network tier is not ready; keeping current inventory dimensions.");
            }
        }

        void Update()
        {
            if (Time.unscaledTime < _nextTierCheck) return;
            // Tiers written after the unit has loaded are still applied.
            _nextTierCheck = Time.unscaledTime + 0.5f;
            if (!TryReadTier(out int tier)) return;
            // A changed tier takes the full ApplyTier path; an unchanged one only checks that the
            // grid has not drifted from the tier's size.
            if (tier != _appliedTier) ApplyTier(tier);
            else EnsureRuntimeInventoryDimensions("periodic tier check");
        }

        /// <summary>
        /// Gives false and 0x0 when the ZDO cannot be read; the cached _appliedTier is not used as
        /// a fallback here.
        /// </summary>
        internal bool TryGetExpectedInventoryDimensions(out int width, out int height)
        {
            width = 0;
            height = 0;
            if (!TryReadTier(out int tier)) return false;
            var def = Tiers[tier];
            width = def.Width;
            height = def.Height;
            return true;
        }

        /// <summary>
        /// True when the grid already matches or was grown to match; false when the tier or
        /// inventory is unavailable, the target has fewer slots, or the sizer refuses.
        /// </summary>
        internal bool EnsureRuntimeInventoryDimensions(string cause)
        {
            if (!TryGetExpectedInventoryDimensions(out int expectedWidth, out int expectedHeight)) return false;
            var inventory = Container?.GetInventory();
            if (inventory == null) return false;

            int currentWidth = inventory.GetWidth();
            int currentHeight = inventory.GetHeight();
            if (currentWidth == expectedWidth && currentHeight == expectedHeight) return true;

            // Shrinking would require a safe relocation path. First make the
            // visible grid match its saved tier, preserving item slots wherever
            // the grid grows. An impossible size mismatch deliberately remains
            // blocked: moving or deleting stored resources behind the player's
            // back is worse than leaving a misconfigured grid untouched.
            if ((long)expectedWidth * expectedHeight < (long)currentWidth * currentHeight)
            {
                // Example: a 9x6 grid (54 slots) whose ZDO says Iron (8x5, 40) stays 9x6 here,
                // while a 6x3 grid with a saved Iron tier goes on to be resized.
                if (Time.unscaledTime >= _nextDimensionLog)
                {
                    _nextDimensionLog = Time.unscaledTime + 20f;
                    MagicStoragePlugin.Log.LogWarning("v1.4.9 Runtime tier check deferred (" + cause + "): actual grid " +
                        $"{currentWidth}x{currentHeight} exceeds apparent tier {TierName} " +
                        $"({expectedWidth}x{expectedHeight}). Refusing automatic shrink.");
                }
                return false;
            }

            // Unlike ApplyTier, this path uses the resize that does not relocate items and logs
            // the reason it gives on refusal.
            if (!InventorySizer.TrySetSizeWithoutMovingItems(
                inventory, expectedWidth, expectedHeight, out string resizeError))
            {
                if (Time.unscaledTime >= _nextDimensionLog)
                {
                    _nextDimensionLog = Time.unscaledTime + 20f;
                    MagicStoragePlugin.Log.LogWarning($"v1.4.9 Tier capacity mismatch: {gameObject.name} at {transform.position}; " +
                        $"actual={currentWidth}x{currentHeight}, saved tier={TierName} " +
                        $"({expectedWidth}x{expectedHeight}); correction blocked: {resizeError}. " +
                        "Stored items were not relocated; unsafe deposits must remain blocked.");
                }
                return false;
            }

            if (Time.unscaledTime >= _nextDimensionLog)
            {
                _nextDimensionLog = Time.unscaledTime + 20f;
                MagicStoragePlugin.Log.LogInfo("v1.4.9 Runtime tier capacity restored (" + cause + "): " +
                    $"{gameObject.name} at {transform.position}, {currentWidth}x{currentHeight} -> " +
                    $"{expectedWidth}x{expectedHeight} ({expectedWidth * expectedHeight} slots); " +
                    "item stacks/positions untouched; no ownership claim or explicit network save.");
            }
            return true;
        }

        bool TryReadTier(out int tier)
        {
            // The fallback is set first so callers that ignore a false result still get a usable
            // index.
            tier = _appliedTier >= 0 ? _appliedTier : 0;
            try
            {
                if (_nview == null) _nview = GetComponent<ZNetView>();
                if (_nview == null || !_nview.IsValid()) return false;
                var zdo = _nview.GetZDO();
                if (zdo == null) return false;
                // A missing key reads as 0, the Basic tier; a stored 7 or -1 becomes 4 or 0.
                tier = Mathf.Clamp(zdo.GetInt(TierZdoKey, 0), 0, Tiers.Length - 1);
                return true;
            }
            catch { return false; }
        }
        int ReadTier() => TryReadTier(out int tier) ? tier : (_appliedTier >= 0 ? _appliedTier : 0);

        void WriteTier(int tier)
        {
            // Reflection is used to claim ownership when another peer owns the view before the
            // tier is written; exceptions are logged and swallowed.
            tier = Mathf.Clamp(tier, 0, Tiers.Length - 1);
            try
            {
                if (_nview == null) _nview = GetComponent<ZNetView>();
                if (_nview == null || !_nview.IsValid()) return;
                if (!_nview.IsOwner())
                    AccessTools.Method(typeof(ZNetView), "ClaimOwnership", Type.EmptyTypes)?.Invoke(_nview, null);
                _nview.GetZDO()?.Set(TierZdoKey, tier);
            }
            catch (Exception e)
            {
                MagicStoragePlugin.Log.LogWarning("v1.1.2: failed saving Storage Unit tier: " + e.Message);
            }
        }

        /// <summary>
        /// The colour and _appliedTier change only after the grid verifiably has the tier's size;
        /// on either failure _appliedTier is unchanged, so Update retries every half second.
        /// </summary>
        void ApplyTier(int tier)
        {
            tier = Mathf.Clamp(tier, 0, Tiers.Length - 1);
            var def = Tiers[tier];
            var inv = Container?.GetInventory();
            int relocated = 0;
            // The description passed along names the previously applied tier (Basic when none,
            // since -1 clamps to 0) and the target, such as "Storage Unit Bronze -> Iron".
            if (inv != null && !InventorySizer.SetSizePreserveItems(inv, def.Width, def.Height, "Storage Unit " + Tiers[Mathf.Clamp(_appliedTier, 0, Tiers.Length - 1)].Name + " -> " + def.Name, out relocated))
            {
                MagicStoragePlugin.Log.LogWarning("v1.4.5 Storage Unit tier resize to " + def.Name + " was deferred to protect stored items.");
                return;
            }
            if (inv != null && (inv.GetWidth() != def.Width || inv.GetHeight() != def.Height))
            {
                MagicStoragePlugin.Log.LogWarning("v1.4.9 Storage Unit tier " + def.Name + " not applied: actual grid " +
                    $"{inv.GetWidth()}x{inv.GetHeight()} differs from {def.Width}x{def.Height}.");
                return;
            }
            ApplyTierColor(def.Color, def.Emission);
            _appliedTier = tier;
            // The container is saved only when stacks were moved, so their new positions persist.
            if (relocated > 0)
            {
                TryPersistInventoryAfterSafeResize();
                MagicStoragePlugin.Log.LogWarning($"v1.4.5 Storage Unit resize preserved {relocated} item stack(s) by moving them into valid slots.");
            }
            MagicStoragePlugin.Log.LogInfo($"v1.4.5 Storage Unit tier applied: {def.Name} ({def.Width}x{def.Height} = {def.Width*def.Height} slots).");
        }

        void TryPersistInventoryAfterSafeResize()
        {
            try
            {
                var container = Container;
                if (container == null) return;
                if (_nview == null) _nview = GetComponent<ZNetView>();
                // Only the owner saves; a missing or invalid view does not prevent the save
                // attempt.
                if (_nview != null && _nview.IsValid() && !_nview.IsOwner()) return;
                // Persist only; do not invoke Container.Load as a "repair" fallback.
                AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes)?.Invoke(container, null);
            }
            catch (Exception e)
            {
                MagicStoragePlugin.Log.LogWarning("v1.4.5 Storage Unit safe-resize save skipped: " + e.GetBaseException().Message);
            }
        }
        void ApplyTierColor(Color color, Color emission)
        {
            // Includes inactive children. Reading renderer.materials yields per-renderer
            // instances, so objects sharing these materials are not recoloured; the array is
            // assigned back afterwards.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = renderer.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material mat = mats[i];
                    if (mat == null) continue;
                    if (mat.HasProperty("_Color")) mat.color = color;
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        // Basic's emission is black, so its materials get black emission; the
                        // other tiers enable the emission keyword and set their colour.
                        if (emission.maxColorComponent > 0.001f)
                        {
                            mat.EnableKeyword("_EMISSION");
                            mat.SetColor("_EmissionColor", emission);
                        }
                        else
                        {
                            mat.SetColor("_EmissionColor", Color.black);
                        }
                    }
                }
                renderer.materials = mats;
            }
        }

        /// <summary>
        /// Sums every step from tier 1 to the current tier. At Iron, for example, this gives 1
        /// Bronze, 10 FineWood, 3 Iron and 10 ElderBark; at Black Metal the two FineWood steps
        /// merge into 20. Prefabs missing from ObjectDB are logged and left out.
        /// </summary>
        internal Piece.Requirement[] BuildUpgradeRefundRequirements()
        {
            int current = ReadTier();
            if (current <= 0 || ObjectDB.instance == null)
                return Array.Empty<Piece.Requirement>();

            // Returns all incremental upgrade materials deposited before deconstruction.
            var totals = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int tier = 1; tier <= current; tier++)
            {
                foreach (var cost in Tiers[tier].UpgradeCosts)
                {
                    if (!totals.ContainsKey(cost.Prefab)) totals[cost.Prefab] = 0;
                    totals[cost.Prefab] += cost.Amount;
                }
            }

            var reqs = new List<Piece.Requirement>();
            foreach (var pair in totals)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pair.Key);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    MagicStoragePlugin.Log.LogWarning("Upgrade refund: missing item prefab " + pair.Key);
                    continue;
                }
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = pair.Value, m_recover = true });
            }
            return reqs.ToArray();
        }

        internal bool TryUpgrade(Humanoid user)
        {
            // False only when the user is not the local player; every other outcome, refusals
            // included, returns true.
            if (user == null || user != Player.m_localPlayer) return false;
            int current = ReadTier();
            if (current >= Tiers.Length - 1)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    $"Storage Unit is already maximum tier: {Tiers[current].Name} ({Capacity} slots)");
                return true;
            }
            int next = current + 1;
            var def = Tiers[next];
            var inv = Player.m_localPlayer?.GetInventory();
            if (inv == null) return true;

            var missing = new List<string>();
            foreach (var cost in def.UpgradeCosts)
            {
                int have = CountPrefab(inv, cost.Prefab);
                // All costs are checked before any is taken, so a shortfall consumes nothing; each
                // short material is listed as have/need, such as "Iron 1/3".
                if (have < cost.Amount) missing.Add($"{cost.Display} {have}/{cost.Amount}");
            }
            if (missing.Count > 0)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    "Upgrade to " + def.Name + " needs: " + string.Join(", ", missing));
                return true;
            }
            foreach (var cost in def.UpgradeCosts) ConsumePrefab(inv, cost.Prefab, cost.Amount);

            // The tier is written before it is applied, so if ApplyTier defers the resize, the
            // stored tier is already the new one and Update keeps retrying it.
            WriteTier(next);
            ApplyTier(next);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                $"Storage Unit upgraded to {def.Name}: {def.Width * def.Height} slots");
            MagicStoragePlugin.Log.LogInfo($"v0.1.38 Storage Unit upgraded: {Tiers[current].Name} -> {def.Name}; capacity {def.Width*def.Height}.");
            return true;
        }

        /// <summary>
        /// Below the maximum, the next tier's costs are joined with " + ", such as "1 Bronze + 10
        /// Fine Wood" at Basic, and $KEY_Use is left for Localization to replace; the maximum-tier
        /// text is returned unlocalized.
        /// </summary>
        internal string BuildHoverText()
        {
            int current = Mathf.Clamp(ReadTier(), 0, Tiers.Length - 1);
            var def = Tiers[current];
            if (current >= Tiers.Length - 1)
                return $"Storage Unit — {def.Name}\n{def.Width * def.Height} slots\nMaximum storage tier";
            var next = Tiers[current + 1];
            var needs = string.Join(" + ", next.UpgradeCosts.Select(c => $"{c.Amount} {c.Display}"));
            string text = $"Storage Unit — {def.Name}\n{def.Width * def.Height} slots\n"
                + $"[<color=yellow><b>$KEY_Use</b></color>] Upgrade to {next.Name}\n{needs}";
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        private static int CountPrefab(Inventory inventory, string prefabName)
        {
            if (inventory == null || string.IsNullOrEmpty(prefabName)) return 0;
            int count = 0;
            foreach (var item in inventory.GetAllItems())
            {
                if (item?.m_dropPrefab == null) continue;
                // Matches on the drop prefab name with any "(Clone)" suffix removed, compared
                // exactly.
                string name = item.m_dropPrefab.name.Replace("(Clone)", "");
                if (string.Equals(name, prefabName, StringComparison.Ordinal)) count += item.m_stack;
            }
            return count;
        }

        /// <summary>
        /// Takes from matching stacks in inventory order, working on a copied list so removals do
        /// not disturb the loop; stacks of 2 and 5 Iron with amount 3 give up 2, then 1. False if
        /// fewer than amount were found.
        /// </summary>
        private static bool ConsumePrefab(Inventory inventory, string prefabName, int amount)
        {
            if (inventory == null || amount <= 0) return true;
            int remaining = amount;
            foreach (var item in inventory.GetAllItems().ToList())
            {
                if (remaining <= 0) break;
                if (item?.m_dropPrefab == null) continue;
                string name = item.m_dropPrefab.name.Replace("(Clone)", "");
                if (!string.Equals(name, prefabName, StringComparison.Ordinal)) continue;
                int take = Math.Min(remaining, item.m_stack);
                inventory.RemoveItem(item, take);
                remaining -= take;
            }
            return remaining <= 0;
        }
    }
}
