using BepInEx;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The innermost lag frame when it belongs to this victim, so only the hit being processed
        /// is judged; otherwise LagNoFrame, whose judgment is Live.
        /// </summary>
        private static ref readonly LagFrame GetLagFrame(Character victim)
        {
            if (LagFrameCount > 0 && victim != null && ReferenceEquals(LagFrames[LagFrameCount - 1].Victim, victim))
            {
                return ref LagFrames[LagFrameCount - 1];
            }
            return ref LagNoFrame;
        }

        /// <summary>
        /// A defensive state as Lag compensation judges it: the sampled value for a rewound hit,
        /// none for a hit too late to judge, and the live value otherwise.
        /// </summary>
        private static bool JudgeLagState(in LagFrame frame, bool sampled, bool live)
        {
            return frame.Judgment == LagJudgment.Rewound ? sampled
                : frame.Judgment != LagJudgment.TooLate && live;
        }

        /// <summary>
        /// True when Lag compensation decides the hyperarmor of the hit being processed: a rewound
        /// hit uses the hyperarmor sampled at its send time, and a hit too late to judge lands
        /// with none. False leaves the live checks to the caller.
        /// </summary>
        private static bool TryGetLagHyperArmor(Character player, out bool active, out WeaponCategory category,
            out AttackRole role, out object attackInstance, out HyperArmorMode mode)
        {
            active = false;
            category = WeaponCategory.Other;
            role = AttackRole.Primary1;
            attackInstance = null;
            mode = HyperArmorMode.Off;
            ref readonly LagFrame frame = ref GetLagFrame(player);
            if (frame.Judgment == LagJudgment.TooLate)
            {
                return true;
            }
            if (frame.Judgment != LagJudgment.Rewound)
            {
                return false;
            }
            active = frame.Sample.HyperArmor;
            if (active)
            {
                category = frame.Sample.HaCategory;
                role = frame.Sample.HaRole;
                attackInstance = frame.Sample.HaAttack;
                mode = frame.Sample.HaMode;
            }
            return true;
        }

        /// <summary>
        /// The victim's pose for the flank test of the hit being processed. A rewound hit uses the
        /// pose sampled at its send time. A hit too late to judge has only the pose of its
        /// arrival, a snapshot that never counts as a flank. False leaves the live pose to the
        /// caller.
        /// </summary>
        private static bool TryGetLagFlankPose(Character victim, out Vector3 center, out Vector3 forward, out bool usedSnapshot)
        {
            center = Vector3.zero;
            forward = Vector3.forward;
            usedSnapshot = false;
            ref readonly LagFrame frame = ref GetLagFrame(victim);
            if (frame.Judgment == LagJudgment.Rewound)
            {
                center = frame.Sample.Centre;
                forward = frame.Sample.Rotation * Vector3.forward;
                return true;
            }
            if (frame.Judgment != LagJudgment.TooLate)
            {
                return false;
            }
            center = victim.transform.position;
            forward = victim.transform.forward;
            usedSnapshot = true;
            return true;
        }

        /// <summary>
        /// True when Lag compensation decides whether the victim of the hit being processed was
        /// open to counter damage: a rewound hit uses the state sampled at its send time, and a
        /// hit too late to judge gets no counter bonus.
        /// </summary>
        private static bool TryGetLagCounterVulnerable(Character target, out bool vulnerable, out string rejectReason)
        {
            vulnerable = false;
            rejectReason = string.Empty;
            ref readonly LagFrame frame = ref GetLagFrame(target);
            if (frame.Judgment == LagJudgment.TooLate)
            {
                rejectReason = "the hit came too late to judge (Lag compensation)";
                return true;
            }
            if (frame.Judgment != LagJudgment.Rewound)
            {
                return false;
            }
            vulnerable = frame.Sample.CounterVulnerable;
            if (!vulnerable)
            {
                rejectReason = "victim was not in a counterable attack when the hit was sent (Lag compensation)";
            }
            return true;
        }
    }
}
