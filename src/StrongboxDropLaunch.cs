/*
 * Gives dropped items a one-time launch and separately checks which item ids may be offered as
 * rewards. When an ItemDrop wakes with a positive launch deadline in its network data, a patch
 * attaches StrongboxDropLaunch. On its first physics tick as owner, the component enables the
 * rigidbody and applies the stored velocity if the deadline hasn't passed. It then clears the
 * deadline and removes itself. RewardEligibility is an independent pure check over an item id.
 */
using HarmonyLib;
using UnityEngine;

namespace PovStrongboxes
{
    internal sealed class StrongboxDropLaunch : MonoBehaviour
    {
        /// <summary>
        /// These are keys into the drop's network data: the launch velocity and a deadline compared
        /// against network time ticks, where 0 means no launch is pending.
        /// </summary>
        internal const string Velocity = "povs.drop.velocity", Until = "povs.drop.launch-until";
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class Attach
        {
            private static void Postfix(ItemDrop __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view != null && (view.GetZDO()?.GetLong(Until, 0) ?? 0) > 0)
                    __instance.gameObject.AddComponent<StrongboxDropLaunch>();
            }
        }
        private void FixedUpdate()
        {
            ZNetView view = GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo == null || zdo.GetLong(Until, 0) == 0)
            {
                Destroy(this);
                return;
            }
            // Non-owners keep the component and retry every tick, so the launch runs on the peer
            // that owns the drop. Clearing the key below makes every other copy remove itself on
            // its next tick.
            if (!view.IsOwner()) return;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.isKinematic = false;
                body.useGravity = true;
                body.detectCollisions = true;
                body.WakeUp();
                // Once the deadline has passed, physics is still restored but the push is skipped.
                if (ZNet.instance != null && zdo.GetLong(Until, 0) >= ZNet.instance.GetTime().Ticks)
                    body.AddForce(zdo.GetVec3(Velocity, Vector3.zero), ForceMode.VelocityChange);
            }
            zdo.Set(Until, 0L);
            Destroy(this);
        }
    }
    public static class RewardEligibility
    {
        private static readonly System.Collections.Generic.HashSet<string> Excluded = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {"CapeOdin","HelmetOdin","TankardOdin","CapeTest","SwordCheat","SledgeCheat","CryptKey","DvergrKey","DvergrKeyFragment","BloodGoldKey","HildirKey_forestcrypt","HildirKey_mountaincave","HildirKey_plainsfortress","BellFragment","Wishbone","QueenDrop","FaderDrop","FaderEmber","VegvisirShard_Bonemass","CrownJewel","HelmetCrownofValheim","SwordDyrnwyn","DyrnwynBladeFragment","DyrnwynHiltFragment","DyrnwynTipFragment"};
        private static readonly System.Text.RegularExpressions.Regex ReservedTag = new System.Text.RegularExpressions.Regex(@"(?:^|[_.-])(?:test|debug|dummy|placeholder|cheat|admin|dev|quest|beta|promo|exclusive|deluxe|preorder|supporter)(?:$|[_.-])", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// An id is refused when it is empty, tied to a DLC, a quest item, or listed in Excluded
        /// (case-insensitive). It is also refused when it contains a reserved word bounded by the
        /// start, end, '_', '.' or '-'. So 'Sword_test' is refused while 'Testament' and
        /// 'HelmetDeluxe' pass.
        /// </summary>
        public static bool Allows(string id, string dlc = null, bool quest = false) => !string.IsNullOrEmpty(id) && string.IsNullOrEmpty(dlc) && !quest && !Excluded.Contains(id) && !ReservedTag.IsMatch(id);
    }
}
