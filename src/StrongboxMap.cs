/*
 * Tracks strongbox sites found by the local player and shows them as minimap pins, separately for
 * each player and world. Sites are found through Discover and through Tick, which scans loaded
 * boxes inside the Atlas-boosted radius. Discovered sites are saved in the player's custom data,
 * while scout results are kept only briefly. Tick sends "scout" and "map-status" messages through
 * the owning Boxes, and Accept applies incoming removals, deadlines and scout lists, using a clock
 * offset for countdowns. Pins are keyed by site id, rebuilt when the Minimap instance changes, and
 * relabelled by a Harmony postfix on Minimap.UpdatePins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PovAtlas;
using Splatform;
using TMPro;
using UnityEngine;

namespace PovStrongboxes
{
    internal sealed class StrongboxMap
    {
        private readonly Boxes mod;
        /// <summary>
        /// Estimated server clock in seconds minus local realtimeSinceStartup. It stays null until
        /// a parseable clock arrives, and until then countdowns and expiry hiding are off.
        /// </summary>
        private double? serverOffset;
        private Minimap map;
        private Player owner;
        /// <summary>
        /// World UID that ProfileKey and the discovered set belong to; Reset leaves it unchanged
        /// and Bind overwrites it.
        /// </summary>
        private long world;
        /// <summary>
        /// Rotating start index into the sorted discovered keys for status batches.
        /// </summary>
        private int statusOffset;
        /// <summary>
        /// Unscaled time after which scout results are dropped, set 4 seconds after each scout
        /// reply.
        /// </summary>
        private float scoutingUntil;

        /// <summary>
        /// A separate saved entry for each world, so discoveries do not leak between worlds.
        /// </summary>
        private string ProfileKey => "povs.discovered." + world.ToString(CultureInfo.InvariantCulture);

        private readonly Dictionary<string, Vector3> discovered = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        /// <summary>
        /// Sites reported by a scout reply; never saved, and replaced wholesale on each reply.
        /// </summary>
        private readonly Dictionary<string, Vector3> scouts = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        /// <summary>
        /// Expiry for each site, compared against the estimated server time in seconds; 0 means no
        /// countdown.
        /// </summary>
        private readonly Dictionary<string, long> expires = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Recently forgotten sites mapped to the unscaled time until which Remember and scout
        /// replies ignore them.
        /// </summary>
        private readonly Dictionary<string, float> removed = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, Minimap.PinData> pins = new Dictionary<string, Minimap.PinData>(StringComparer.Ordinal);

        internal StrongboxMap(Boxes mod)
        {
            this.mod = mod;
        }

        internal void Reset()
        {
            if (map != null)
            {
                foreach (Minimap.PinData pin in pins.Values)
                    map.RemovePin(pin);
            }
            pins.Clear();
            discovered.Clear();
            scouts.Clear();
            expires.Clear();
            removed.Clear();
            serverOffset = null;
            owner = null;
            map = null;
            statusOffset = 0;
            scoutingUntil = 0f;
        }

        private void Bind(Player player)
        {
            long uid = ZNet.instance.GetWorldUID();
            // Same player and world means nothing to reload. A change clears all state and pins
            // before loading that world's saved sites.
            if (owner == player && uid == world)
                return;
            Reset();
            owner = player;
            world = uid;
            if (player.m_customData.TryGetValue(ProfileKey, out string saved))
            {
                // Saved entries carry no expiry, so the unpacked expiry is dropped.
                foreach ((string key, Vector3 position, long _) in Unpack(saved))
                    discovered[key] = position;
            }
        }

        internal void Discover(StrongboxObject target)
        {
            if (Player.m_localPlayer == null || ZNet.instance == null || target.Data == null || target.VisualState == null
                || Boxes.Delivered(target.Data, target.VisualState))
                return;
            Bind(Player.m_localPlayer);
            string site = target.Data.GetString(Boxes.SiteKey, "");
            Remember(site, target.transform.position);
        }

        internal void Tick(Player player)
        {
            Bind(player);
            // When the Minimap instance changes, pins are removed from the old map and the cache
            // is emptied so Draw recreates them on the new one.
            if (map != Minimap.instance)
            {
                if (map != null)
                {
                    foreach (Minimap.PinData pin in pins.Values)
                        map.RemovePin(pin);
                }
                pins.Clear();
                map = Minimap.instance;
            }

            // Drops removal blocks whose 20-second window has ended, so those sites can be found
            // again.
            foreach (string key in removed.Where(item => item.Value <= Time.unscaledTime).Select(item => item.Key).ToArray())
                removed.Remove(key);

            Vector3 center = player.transform.position;
            // Distances are horizontal, compared as squares to avoid a square root.
            float radius = Rules.DiscoveryRadius(Atlas.Effect(StrongboxAtlas.Id, "search"));
            foreach (StrongboxObject box in Boxes.Loaded)
            {
                if (box == null || box.Data == null || box.VisualState == null)
                    continue;
                string site = box.Data.GetString(Boxes.SiteKey, "");
                if (Boxes.Delivered(box.Data, box.VisualState))
                    Forget(site);
                else if (RangeSquared(center, box.transform.position) <= radius * radius)
                    Remember(site, box.transform.position);
            }

            bool scouting = Atlas.Effect(StrongboxAtlas.Id, "scout") > 0f;
            // Every Tick sends a scout request while the effect is held.
            if (scouting)
                mod.Send("scout", "", 0, StrongboxAtlas.Selection(null), "");
            // Scout pins last until 4 seconds after the latest reply, and vanish at once when the
            // effect is lost.
            if (!scouting || Time.unscaledTime > scoutingUntil)
                ClearScouts();

            if (discovered.Count > 0)
            {
                if (statusOffset >= discovered.Count)
                    statusOffset = 0;
                // Sends up to 5 keys per Tick in ordinal order. With 12 sites, Ticks send keys
                // 0-4, then 5-9, then 10-11, and then the offset of 12 wraps to 0.
                string[] batch = discovered.Keys.OrderBy(id => id, StringComparer.Ordinal).Skip(statusOffset).Take(5).ToArray();
                statusOffset += batch.Length;
                mod.Send("map-status", "", 0, string.Join(";", batch), "");
            }

            if (map == null)
                return;

            var visible = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Vector3> item in discovered)
            {
                if (Draw(item.Key, item.Value))
                    visible.Add(item.Key);
            }
            // Scouted sites are shown only within FarSight of the player and only if no discovered
            // pin already covers them.
            foreach (KeyValuePair<string, Vector3> item in scouts)
            {
                if (!visible.Contains(item.Key) && RangeSquared(center, item.Value) <= Rules.FarSight * Rules.FarSight && Draw(item.Key, item.Value))
                    visible.Add(item.Key);
            }
            // A pin that was not drawn this Tick, because it expired or was forgotten, is removed.
            foreach (string key in pins.Keys.Where(key => !visible.Contains(key)).ToArray())
                RemovePin(key);
        }

        private void Remember(string key, Vector3 position)
        {
            // Empty site ids, sites blocked after removal and already known sites are ignored, so
            // Save and TeachDiscovery run once per new site.
            if (key.Length == 0 || removed.ContainsKey(key) || discovered.ContainsKey(key))
                return;
            discovered.Add(key, position);
            // The site moves from scouts to discovered; its pin is keyed by site, so the same pin
            // is reused.
            scouts.Remove(key);
            Save();
            mod.TeachDiscovery(owner, key);
        }

        private void Forget(string key)
        {
            bool wasDiscovered = discovered.Remove(key);
            if (wasDiscovered)
                Save();
            // The non-short-circuit | makes sure scouts.Remove always runs. A 20-second block is
            // set only if the site was known in some form.
            if (scouts.Remove(key) | wasDiscovered || pins.ContainsKey(key))
                removed[key] = Time.unscaledTime + 20f;
            expires.Remove(key);
            RemovePin(key);
        }

        private void Save()
        {
            // Rewrites the whole saved entry as key|x|z records; owner must already be set by
            // Bind.
            owner.m_customData[ProfileKey] = string.Join(";", discovered.Select(item => Pack(item.Key, item.Value)));
        }

        private void ClearScouts()
        {
            foreach (string key in scouts.Keys)
            {
                // Deadlines for discovered sites are kept; only deadlines for scout-only sites are
                // dropped.
                if (!discovered.ContainsKey(key))
                    expires.Remove(key);
            }
            scouts.Clear();
        }

        private void UpdateDeadline(string site, long expiry)
        {
            // Deadlines are stored only for sites that are already tracked, so stray status
            // entries add nothing.
            if (discovered.ContainsKey(site) || scouts.ContainsKey(site))
                expires[site] = expiry;
        }

        internal void Accept(string action, string clock, string text)
        {
            if (Player.m_localPlayer == null || ZNet.instance == null)
                return;
            Bind(Player.m_localPlayer);
            // NumberStyles.None accepts digits only, and the clock is read as milliseconds. For
            // example, 5000000 ms received at local time 100 s gives an offset of 4900 s.
            if (long.TryParse(clock, NumberStyles.None, CultureInfo.InvariantCulture, out long millis))
                serverOffset = millis / 1000d - Time.realtimeSinceStartupAsDouble;

            if (action == "map-gone")
            {
                foreach (string site in text.Split(';'))
                {
                    if (site.Length > 0)
                        Forget(site);
                }
                return;
            }
            if (action == "map-active")
            {
                // A deadline of 0 removes the countdown, and the pin title goes back to the plain
                // name.
                UpdateDeadline(text, 0L);
                if (pins.TryGetValue(text, out Minimap.PinData pin))
                {
                    pin.m_name = PinTitle;
                    UpdateLabel(pin, map);
                }
                return;
            }
            if (action == "map-status")
            {
                foreach (string entry in text.Split(';'))
                {
                    string[] parts = entry.Split('|');
                    if (parts.Length == 2 && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long expiry))
                    {
                        // NumberStyles.Integer allows a sign here; a negative expiry means the
                        // site is gone and it is forgotten.
                        if (expiry < 0L)
                            Forget(parts[0]);
                        else
                            UpdateDeadline(parts[0], expiry);
                    }
                }
                return;
            }

            // Any other action is treated as a scout reply, which replaces the previous scout list
            // and restarts the 4-second window.
            ClearScouts();
            scoutingUntil = Time.unscaledTime + 4f;
            foreach ((string key, Vector3 position, long expiry) in Unpack(text))
            {
                if (!removed.ContainsKey(key) && !discovered.ContainsKey(key))
                {
                    scouts[key] = position;
                    UpdateDeadline(key, expiry);
                }
            }
        }

        private static string PinTitle => Boxes.L("Strongbox", "Стронгбокс");

        private bool Draw(string key, Vector3 location)
        {
            long expiry = expires.TryGetValue(key, out long stored) ? stored : 0L;
            double now = serverOffset.GetValueOrDefault() + Time.realtimeSinceStartupAsDouble;
            // A site past its deadline is not drawn and returns false, so Tick removes its pin.
            if (serverOffset.HasValue && expiry > 0L && expiry <= now)
                return false;
            string countdown = serverOffset.HasValue ? EventPolicy.MapCountdown(expiry, now) : "";
            string title = countdown.Length == 0 ? PinTitle : PinTitle + "\n" + countdown;
            if (!pins.TryGetValue(key, out Minimap.PinData pin))
            {
                // The pin is created unsaved and unchecked, with no owner, and the mod's icon is
                // set right after.
                pin = map.AddPin(location, Minimap.PinType.None, title, false, false, 0L, default(PlatformUserID));
                pin.m_icon = StrongboxSprites.MapIcon();
                pins.Add(key, pin);
            }
            else
            {
                pin.m_name = title;
                UpdateLabel(pin, map);
            }
            return true;
        }

        private static void UpdateLabel(Minimap.PinData pin, Minimap map)
        {
            Minimap.PinNameData label = pin.m_NamePinData;
            if (map == null || pin.m_uiElement == null || label?.PinNameGameObject == null || label.PinNameText == null)
                return;
            if (label.PinNameText.text != pin.m_name)
                label.PinNameText.text = pin.m_name;
            bool multiline = pin.m_name.IndexOf('\n') >= 0;
            // Overflow mode lets the countdown's second line show past the label bounds.
            if (multiline)
                label.PinNameText.overflowMode = TextOverflowModes.Overflow;
            // Countdown labels show whenever the map is visible. Plain titles show only on the
            // large map when it is zoomed in below m_showNamesZoom.
            bool show = map.m_mode != Minimap.MapMode.None
                && (multiline || map.m_mode == Minimap.MapMode.Large && map.LargeZoom < map.m_showNamesZoom);
            if (label.PinNameGameObject.activeSelf != show)
                label.PinNameGameObject.SetActive(show);
        }

        private void RemovePin(string key)
        {
            if (pins.TryGetValue(key, out Minimap.PinData pin))
            {
                if (map != null)
                    map.RemovePin(pin);
                pins.Remove(key);
            }
        }

        internal static float RangeSquared(Vector3 a, Vector3 b)
        {
            // Ignores height. Points at (0, 0) and (3, 4) on x and z give 25, which fits a radius
            // of 5.
            return (a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z);
        }

        internal static string Pack(string key, Vector3 point)
        {
            // Round-trip "R" format with the invariant culture; height is dropped and Unpack
            // restores it as 0.
            return FormattableString.Invariant($"{key}|{point.x:R}|{point.z:R}");
        }

        private static IEnumerable<(string, Vector3, long)> Unpack(string saved)
        {
            foreach (string entry in saved.Split(';'))
            {
                string[] parts = entry.Split('|');
                if (parts.Length != 3 && parts.Length != 4)
                    continue;
                // Rejects empty or overlong ids, unparsable or NaN coordinates, and anything
                // beyond 16000 on either axis, which also rules out infinity.
                if (parts[0].Length == 0 || parts[0].Length > Rules.SiteIdLimit
                    || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                    || float.IsNaN(x) || float.IsNaN(z) || Math.Abs(x) > 16000f || Math.Abs(z) > 16000f)
                    continue;
                long expiry = 0L;
                // Three-part entries get expiry 0. A fourth part must be unsigned digits, or the
                // entry is skipped.
                if (parts.Length != 4 || long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out expiry))
                    yield return (parts[0], new Vector3(x, 0f, z), expiry);
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class CountdownLabels
        {
            /// <summary>
            /// Runs after the game updates pins and reapplies text and visibility to this mod's
            /// pins, but only when the bound map is this instance.
            /// </summary>
            private static void Postfix(Minimap __instance)
            {
                StrongboxMap boxMap = Boxes.Instance?.BoxMap;
                if (boxMap?.map != __instance)
                    return;
                foreach (Minimap.PinData pin in boxMap.pins.Values)
                    UpdateLabel(pin, __instance);
            }
        }
    }
}
