/*
 * Supplies the per-frame helpers behind aiming and the on-screen reticle. LockOnPointTracker and
 * LockOnRigidEdge keep one result per frame and per target, and start over whenever the target
 * changes or a frame is skipped. SpeedManagerCopy reads another assembly's static handler table by
 * reflection and chains its callbacks over a speed value. Each Harmony patch holder pairs an early
 * prefix that pushes context with a last-priority finalizer or postfix that pops or fills it, so a
 * push is matched even when the patched method throws. ReticleVisual bakes a reticle sprite only
 * when marked dirty, and for dynamic spread swaps it for child parts laid out around the centre.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private sealed partial class LockOnPointTracker
        {
            /// <summary>
            /// Time.frameCount of the last update; it starts at -1 so the same-frame cache check
            /// cannot match before a first update.
            /// </summary>
            private int _frame = -1;

            /// <summary>
            /// Returns the target point smoothed across frames. A repeat call in the same frame for
            /// the same target returns the cached value, so every caller in a frame sees one point;
            /// otherwise the point is smoothed from last frame's value or snapped when continuity
            /// was lost.
            /// </summary>
            public Vector3 Track(Character target, Vector3 point, float smoothTime)
            {
                // Marker and aim calculation share the frame's answer. Without it the reticle
                // aims white a frame before it goes red, and the locked aim trails the ring.
                int frame = Time.frameCount;
                if (_frame == frame && ReferenceEquals(_target, target)) return _point;
                // Snap when the target changed, the last update was not the immediately preceding
                // frame, smoothing is off, or the raw point jumped more than 2 units (squared
                // distance 4). A 1.5 unit move is smoothed; a 3 unit move (9 > 4) lands at once.
                if (!ReferenceEquals(_target, target) || _frame != frame - 1 || smoothTime <= 0f || (point - _point).sqrMagnitude > 4f)
                {
                    // Clearing the velocity stops momentum from the old target or position
                    // carrying into the next smoothing step.
                    _point = point; _velocity = Vector3.zero;
                }
                else _point = Vector3.SmoothDamp(_point, point, ref _velocity, smoothTime, float.PositiveInfinity, Time.unscaledDeltaTime);
                _target = target; _frame = frame;
                return _point;
            }
        }

        /// <summary>
        /// Eases a correction in: on the first frame for a target the whole excess is held back as
        /// Slack, and on each consecutive frame that slack decays, so the returned correction grows
        /// from zero toward the full excess.
        /// </summary>
        private sealed class LockOnRigidEdge
        {
            private int _frame = -1;
            private Character _target;
            internal float Slack;

            internal float Correct(Character target, float excess, float dt)
            {
                int frame = Time.frameCount;
                float magnitude = Mathf.Abs(excess);
                // Slack resets to the full magnitude on a new target or skipped frame; otherwise
                // it shrinks by exp(-12·dt) and never exceeds the current magnitude. Example:
                // excess 2 first gives slack 2; next frame with dt 0.1 gives min(2, 2·e^-1.2 ≈
                // 0.60) = 0.60. Negative dt counts as zero.
                Slack = !ReferenceEquals(_target, target) || _frame != frame - 1 ? magnitude : Mathf.Min(magnitude, Slack * Mathf.Exp(-12f * Mathf.Max(0f, dt)));
                _target = target; _frame = frame;
                // Moves the excess toward zero by the slack, keeping its sign: the numbers above
                // return 0, then about 1.40; an excess of -2 gives 0, then about -1.40.
                return excess - Mathf.Sign(excess) * Slack;
            }
        }

        // Another mod's attack-speed multiplier without taking a compile reference to it. Guarded
        // so a layout this was never written for falls back to GCO's own speed.
        private sealed class SpeedManagerCopy
        {
            /// <summary>
            /// Name of the assembly declaring the reflected type, used in the skipped-handler
            /// warning.
            /// </summary>
            public readonly string Owner;
            private readonly AccessTools.FieldRef<object> _readHandlers;
            /// <summary>
            /// Callback method excluded when rebinding, so this plugin's own handler, if registered
            /// in the same table, is not applied a second time.
            /// </summary>
            private readonly MethodInfo _ownCallback;
            private object _source;
            /// <summary>
            /// Bound callbacks in table order; while empty, Apply returns the speed unchanged.
            /// </summary>
            private Func<Character, double, double>[] _invokers = Array.Empty<Func<Character, double, double>>();
            private bool _skipLogged;
            private SpeedManagerCopy(string owner, AccessTools.FieldRef<object> readHandlers, MethodInfo ownCallback) { Owner = owner; _readHandlers = readHandlers; _ownCallback = ownCallback; }

            public bool HasHandlers
            {
                // Refreshes first, so the answer reflects the table as it is now, not when the
                // instance was created.
                get { Refresh(); return _invokers.Length > 0; }
            }

            /// <summary>
            /// Returns null unless the layout matches: a static handlers field whose element type
            /// is itself an array of a delegate returning double from (Character, double), plus
            /// static methods named wrapper and markerPatch. A null result leaves the caller with
            /// nothing to apply.
            /// </summary>
            public static SpeedManagerCopy TryCreate(Type type, MethodInfo ownCallback = null)
            {
                FieldInfo field = type.GetField("handlers", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                Type holder = field != null && field.FieldType.IsArray ? field.FieldType.GetElementType() : null;
                // Second unwrapping step; a single-level array leaves holder null and the type is
                // rejected.
                holder = holder != null && holder.IsArray ? holder.GetElementType() : null;
                MethodInfo invoke = holder != null && typeof(Delegate).IsAssignableFrom(holder) ? holder.GetMethod("Invoke") : null;
                ParameterInfo[] parameters = invoke != null ? invoke.GetParameters() : null;
                if (invoke == null || invoke.ReturnType != typeof(double) || parameters.Length != 2 || parameters[0].ParameterType != typeof(Character) || parameters[1].ParameterType != typeof(double)
                    || type.GetMethod("wrapper", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null || type.GetMethod("markerPatch", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) == null)
                    return null;
                SpeedManagerCopy result = new SpeedManagerCopy(type.Assembly.GetName().Name, AccessTools.StaticFieldRefAccess<object>(field), ownCallback);
                result.Refresh();
                return result;
            }

            /// <summary>
            /// Runs each bound handler in table order, feeding it the previous result: if the first
            /// turns 1.0 into 1.2, the second receives 1.2.
            /// </summary>
            public double Apply(Character character, double speed)
            {
                Refresh();
                foreach (Func<Character, double, double> invoke in _invokers) speed = invoke(character, speed);
                return speed;
            }

            // Rebind only when someone actually joined or left, including this mod's own
            // adapter, which must never be fed back into itself.
            private void Refresh()
            {
                object current;
                // If the field cannot be read, the previously bound handlers are kept rather than
                // cleared.
                try { current = _readHandlers(); }
                catch { return; }
                // Compares by reference, so a rebind happens only when the field holds a different
                // array object.
                if (ReferenceEquals(current, _source)) return;
                var invokers = new List<Func<Character, double, double>>();
                // Walks the outer array, then each inner array, binding every delegate except the
                // excluded callback; entries of other types are ignored.
                if (current is Array wrappers) foreach (object wrapper in wrappers)
                    if (wrapper is Array handlers) foreach (object callback in handlers)
                        if (callback is Delegate d && (_ownCallback == null || d.Method != _ownCallback))
                        {
                            // A delegate that cannot be converted is dropped, and the warning is
                            // logged only once per instance however many such delegates or rebinds
                            // occur.
                            Func<Character, double, double> invoke = Bind(d);
                            if (invoke != null) invokers.Add(invoke);
                            else if (!_skipLogged) { _skipLogged = true; Log.LogWarning((object)(Owner + "'s AnimationSpeedManager holds a handler GCO cannot call; it is left out of GCO's attack speed.")); }
                        }
                // Both are replaced together, so a failed read leaves the old pair intact.
                _invokers = invokers.ToArray(); _source = current;
            }

            /// <summary>
            /// First tries a Func over the same target and method, which works when the method's
            /// signature fits directly; failing that, binds the delegate's own Invoke, calling
            /// through the original delegate. Returns null if neither conversion succeeds.
            /// </summary>
            private static Func<Character, double, double> Bind(Delegate callback)
            {
                try { return (Func<Character, double, double>)Delegate.CreateDelegate(typeof(Func<Character, double, double>), callback.Target, callback.Method); }
                catch { }
                try { return (Func<Character, double, double>)Delegate.CreateDelegate(typeof(Func<Character, double, double>), callback, "Invoke"); }
                catch { return null; }
            }
        }

        /// <summary>
        /// The early prefix records whether a sneak baseline was pushed, and the late finalizer
        /// pops only then. As a finalizer it runs even when the patched method throws, and
        /// returning the exception unchanged lets it propagate, so pushes and pops stay balanced.
        /// </summary>
        private static class OtherModsSneakPatches
        {
            [HarmonyPriority(Priority.High)]
            public static void Prefix(Attack __instance, out bool __state) { __state = PushSneakBaseline(__instance); }
            [HarmonyPriority(Priority.Last)]
            public static Exception Finalizer(Exception __exception, bool __state) { if (__state) PopSneakBaseline(); return __exception; }
        }

        private readonly struct PhysicalDamageSplit
        {
            public readonly float Pierce;
            public readonly float Blunt;
            public readonly float Slash;
            public PhysicalDamageSplit(float pierce, float blunt, float slash) { Pierce = pierce; Blunt = blunt; Slash = slash; }
        }

        // Start-to-land snapshot for impact noise.
        private static class ProjectileLandingPatches
        {
            /// <summary>
            /// Captures position and hit noise before the original runs, and only for an armed
            /// projectile; an unarmed state makes the postfix do nothing.
            /// </summary>
            public static void Prefix(Projectile __instance, out ProjectileLandingState __state)
            {
                __state = new ProjectileLandingState();
                if (!IsArmedForProjectileLanding(__instance)) return;
                __state.Armed = true;
                __state.NoiseCenter = __instance.transform.position;
                __state.HitNoise = __instance.m_hitNoise;
            }

            [HarmonyPriority(Priority.Last)]
            public static void Postfix(Projectile __instance, Vector3 hitPoint, ProjectileLandingState __state)
            {
                // Reports a landing only when the snapshot was armed and a hit was recorded,
                // passing the starting position as the noise centre along with the hit point.
                if (!__state.Armed || !ProjectileDidHitRef(__instance)) return;
                OnProjectileLanded(__instance, hitPoint, __state.NoiseCenter, __state.HitNoise);
            }
        }

        private sealed class RangedSpreadPenaltyConfig
        {
            internal ConfigEntry<float> SpreadFloor, SpreadFloorReduction, SpreadHardFloor, Airborne, AirborneReduction, AirborneFloor, Moving, MovingReduction, MovingFloor;
        }

        private sealed class RangedSpreadShot
        {
            internal float Floor, Factor;
        }

        /// <summary>
        /// Each early prefix pushes a reach context and hands back an int that the last-priority
        /// PopFinalizer passes to PopReachCastContext, so the pop happens even if the patched
        /// method throws.
        /// </summary>
        private static class ReachCheckPatches
        {
            [HarmonyPriority(Priority.High)]
            public static bool GatePrefix(ZNetView __instance, ZRoutedRpc.RoutedRPCData rpcData) { return ReachGate(__instance, rpcData); }
            /// <summary>
            /// Counts nested damage calls; the finalizer never takes the counter below zero.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            public static void DamageDepthPrefix() { ReachDamageDepth++; }
            [HarmonyPriority(Priority.Last)]
            public static Exception DamageDepthFinalizer(Exception __exception) { if (ReachDamageDepth > 0) ReachDamageDepth--; return __exception; }
            [HarmonyPriority(Priority.High)]
            public static void MeleePrefix(Attack __instance, out int __state) { __state = PushReachCastContext(__instance, AttackCharacterRef(__instance), 1); }
            [HarmonyPriority(Priority.High)]
            public static void AreaPrefix(Attack __instance, out int __state) { __state = PushReachCastContext(__instance, AttackCharacterRef(__instance), 2); }
            [HarmonyPriority(Priority.High)]
            public static void ProjectileHitPrefix(Projectile __instance, Vector3 hitPoint, bool water, Vector3 normal, out int __state) { __state = PushReachProjectileContext(__instance, hitPoint, water, normal); }
            [HarmonyPriority(Priority.High)]
            public static void ProjectileBlastPrefix(Projectile __instance, Vector3 hitPoint, out int __state) { __state = PushReachBlastContext(__instance, hitPoint); }
            [HarmonyPriority(Priority.High)]
            public static void AoeHitPrefix(Aoe __instance, out int __state) { __state = PushReachAoeContext(__instance); }
            [HarmonyPriority(Priority.Last)]
            public static Exception PopFinalizer(Exception __exception, int __state) { PopReachCastContext(__state); return __exception; }
            /// <summary>
            /// Runs after the original computed the origin joint and direction, so the ref values
            /// are final when they fill the context MeleePrefix pushed.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static void MeleeDirPostfix(Attack __instance, ref Transform originJoint, ref Vector3 attackDir) { FillReachMeleeContext(__instance, originJoint, attackDir); }
            /// <summary>
            /// Reads the returned origin transform to complete the area context pushed earlier.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            public static void AreaOriginPostfix(Attack __instance, Transform __result) { FillReachAreaContext(__instance, __result); }
        }

        private sealed class ReticleConfig
        {
            internal ConfigEntry<ReticleShape> Shape;
            internal ConfigEntry<Color> Color, OutlineColor, GlowColor;
            internal ConfigEntry<float> Size, Length, Thickness, Gap, DotSize, OutlineWidth, GlowSize, GlowStrength, GlowHotCore, ChromaticSeparation, ChromaticAngle, ChromaticOpacity;
            internal ConfigEntry<bool> CenterDot, TShape, Outline, Bloom, Chromatic, Dynamic;
            internal readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        }

        /// <summary>
        /// Owns one reticle's UI objects: a single baked Image for static display and, for dynamic
        /// spread, a child container of separately baked parts. It destroys the sprites and
        /// textures it creates when they are replaced or disposed.
        /// </summary>
        private sealed class ReticleVisual
        {
            internal Image Image;
            internal Sprite Sprite;
            internal Texture2D Texture;
            internal bool Dirty = true;
            /// <summary>
            /// Cross arms by direction: 0 right, 1 up, 2 left, 3 down, matching LayoutParts; a slot
            /// stays null when that arm is not built.
            /// </summary>
            private readonly RectTransform[] _arms = new RectTransform[4];
            private readonly List<UnityEngine.Object> _partAssets = new List<UnityEngine.Object>();
            private RectTransform _parts;
            private GcoReticleFrame _frame;
            private bool _partsDirty = true;
            /// <summary>
            /// NaN means no layout yet; SetSpread checks it explicitly because comparisons with NaN
            /// always fail.
            /// </summary>
            private float _shownInner = float.NaN, _armLength, _frameThickness;
            private string _name = string.Empty;

            // Sprite path: everything that moves or re-colours is free. Only a real configuration
            // change rebakes.
            internal void Ensure(RectTransform parent, int layer, ReticleConfig settings, string name)
            {
                // A new Image is made when none exists or the parent differs; the old object is
                // destroyed first, and the parts reference is dropped so they rebuild.
                if (Image == null || Image.transform.parent != parent)
                {
                    if (Image != null) Destroy(Image.gameObject);
                    var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                    go.layer = layer;
                    go.transform.SetParent(parent, false);
                    Image = go.GetComponent<Image>();
                    Image.raycastTarget = false;
                    Image.color = Color.white;
                    // Anchoring at the parent's pivot keeps the reticle centred on that point
                    // whatever the parent's size.
                    Image.rectTransform.anchorMin = Image.rectTransform.anchorMax = parent.pivot;
                    _parts = null; Dirty = true;
                }
                // Without a requested rebuild, per-frame calls cost only the checks above.
                if (!Dirty) return;

                _name = name;
                ReticleStyle style = new ReticleStyle(settings);
                float extent = style.Extent;
                Func<float, float, float> signed = (x, y) => ReticleDistance(style, x, y);
                Sprite sprite = BakeReticleSprite(style, extent, extent, signed, name, out Texture2D texture);
                Image.sprite = sprite;
                // The sprite reaches extent on each side of the centre, so the rect is twice the
                // extent square.
                Image.rectTransform.sizeDelta = new Vector2(extent * 2f, extent * 2f);

                // Old assets are destroyed only after the Image points at the new sprite, and the
                // parts are flagged to rebake from the same settings.
                if (Sprite != null) Destroy(Sprite);
                if (Texture != null) Destroy(Texture);
                Sprite = sprite; Texture = texture; Dirty = false; _partsDirty = true;
                // A rebuild always happens because something changed, and that is when a profile
                // can be compared against the shape and colour it is meant to be drawing.
                string channel = ReticleDebugChannel(name);
                if (channel != null && IsDebugLogChannelEnabled(channel)) WriteDebugEvent(channel, "Marker rebuilt: shape=" + style.Shape + ", outline=" + (style.OutlineWidth > 0f) + ", glow=" + style.Bloom + (style.Bloom ? $" (size {style.GlowWidth:0.#}, strength {style.GlowStrength:0.##}, hot core {style.HotCore:0.##})" : "") + ", RGB separation=" + style.Separation + ", texture=" + texture.width + "px.");
            }

            // Dynamic placement: the spread stops living in the sprite.
            internal void SetSpread(ReticleConfig settings, float inner)
            {
                if (Image == null) return;
                // Dynamic parts need a non-negative inner radius, Dynamic on and a shape other
                // than Dot; otherwise the baked Image is shown.
                bool parts = inner >= 0f && settings.Dynamic?.Value == true && settings.Shape.Value != ReticleShape.Dot;
                if (!parts)
                {
                    // Checking state before each SetActive or enabled change avoids redundant
                    // Unity calls every frame.
                    if (_parts != null && _parts.gameObject.activeSelf) _parts.gameObject.SetActive(false);
                    if (!Image.enabled) Image.enabled = true;
                    return;
                }
                if (_partsDirty || _parts == null) BuildParts(settings);
                // Relayout only on the first call after a build or when inner moved more than
                // 0.05, so tiny jitter does not dirty the layout.
                if (float.IsNaN(_shownInner) || Mathf.Abs(inner - _shownInner) > 0.05f) LayoutParts(inner);
                if (!_parts.gameObject.activeSelf) _parts.gameObject.SetActive(true);
                // The parts now draw the reticle, so the baked image is hidden to avoid drawing it
                // twice.
                if (Image.enabled) Image.enabled = false;
            }

            /// <summary>
            /// Rebuilds every part from current settings under a fresh zero-sized container centred
            /// on the Image, after disposing the old parts and their assets.
            /// </summary>
            private void BuildParts(ReticleConfig settings)
            {
                DisposeParts();
                ReticleStyle style = new ReticleStyle(settings);
                float margin = style.Margin;
                var go = new GameObject(_name + " Dynamic", typeof(RectTransform));
                go.layer = Image.gameObject.layer;
                _parts = go.transform as RectTransform;
                _parts.SetParent(Image.transform, false);
                _parts.anchorMin = _parts.anchorMax = _parts.pivot = new Vector2(0.5f, 0.5f);
                _parts.anchoredPosition = Vector2.zero;
                _parts.sizeDelta = Vector2.zero;
                if (style.CenterDot)
                {
                    float half = style.DotRadius + margin;
                    AddPart("Dot", BakeReticleSprite(style, half, half, (x, y) => Mathf.Sqrt(x * x + y * y) - style.DotRadius, _name + " dot", out Texture2D tex), half, half);
                }
                if (style.Shape == ReticleShape.Cross)
                {
                    // Arms are boxes with half-sizes along and across; Right and Left share the
                    // horizontal sprite, Up and Down the vertical one, and TShape leaves out Up.
                    float along = style.Length * 0.5f, across = style.Thickness * 0.5f;
                    Sprite arm = BakeReticleSprite(style, along + margin, across + margin, (x, y) => ReticleBoxDistance(x, y, along, across), _name + " arm", out Texture2D tex);
                    Sprite up = BakeReticleSprite(style, across + margin, along + margin, (x, y) => ReticleBoxDistance(x, y, across, along), _name + " arm", out tex);
                    _arms[0] = AddPart("Right", arm, along + margin, across + margin);
                    _arms[2] = AddPart("Left", arm, along + margin, across + margin);
                    if (!style.TShape) _arms[1] = AddPart("Up", up, across + margin, along + margin);
                    _arms[3] = AddPart("Down", up, across + margin, along + margin);
                    _armLength = style.Length;
                }
                else
                {
                    // Other shapes use one frame graphic drawn from a baked profile texture; its
                    // half width is half the thickness plus the margin.
                    float half = style.Thickness * 0.5f + margin;
                    Texture2D profile = BakeReticleProfile(style, half, _name + " outline");
                    _partAssets.Add(profile);
                    var frameGo = new GameObject("Outline", typeof(RectTransform), typeof(CanvasRenderer), typeof(GcoReticleFrame));
                    frameGo.layer = _parts.gameObject.layer;
                    frameGo.transform.SetParent(_parts, false);
                    _frame = frameGo.GetComponent<GcoReticleFrame>();
                    _frame.raycastTarget = false;
                    _frame.Profile = profile;
                    _frame.Square = style.Shape == ReticleShape.Square;
                    _frame.HalfWidth = half;
                    _frameThickness = style.Thickness;
                }
                // Resetting to NaN forces the next SetSpread to lay out the new parts.
                _partsDirty = false; _shownInner = float.NaN;
                string channel = ReticleDebugChannel(_name);
                if (channel != null && IsDebugLogChannelEnabled(channel)) WriteDebugEvent(channel, $"Dynamic crosshair parts built for {style.Shape}.");
            }

            /// <summary>
            /// Only the two named reticles have debug channels; any other name returns null and
            /// skips debug output.
            /// </summary>
            private static string ReticleDebugChannel(string name)
            {
                if (name == "GCO Custom Crosshair") return CrosshairSection;
                if (name == "GCO Target lock-on Marker") return "LockOn";
                return null;
            }

            /// <summary>
            /// Registers the sprite and its texture for disposal, then places a non-raycast Image
            /// centred in the container, sized to twice the given half extents.
            /// </summary>
            private RectTransform AddPart(string name, Sprite sprite, float halfWidth, float halfHeight)
            {
                _partAssets.Add(sprite); _partAssets.Add(sprite.texture);
                var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                go.layer = _parts.gameObject.layer;
                go.transform.SetParent(_parts, false);
                Image image = go.GetComponent<Image>();
                image.raycastTarget = false;
                image.sprite = sprite;
                RectTransform rect = image.rectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(halfWidth * 2f, halfHeight * 2f);
                return rect;
            }

            /// <summary>
            /// Each arm's centre is inner plus half its length, so its inner end sits at inner:
            /// inner 10 and length 8 centre the right arm at 14, spanning 10 to 18 before margin.
            /// The frame's middle sits half a thickness outside inner; thickness 2 and margin 3
            /// give middle 11, half width 4, a 30 square rect.
            /// </summary>
            private void LayoutParts(float inner)
            {
                _shownInner = inner;
                float arm = inner + _armLength * 0.5f;
                if (_arms[0] != null) _arms[0].anchoredPosition = new Vector2(arm, 0f);
                if (_arms[1] != null) _arms[1].anchoredPosition = new Vector2(0f, arm);
                if (_arms[2] != null) _arms[2].anchoredPosition = new Vector2(-arm, 0f);
                if (_arms[3] != null) _arms[3].anchoredPosition = new Vector2(0f, -arm);
                if (_frame != null)
                {
                    _frame.Middle = inner + _frameThickness * 0.5f;
                    float half = _frame.Middle + _frame.HalfWidth;
                    _frame.rectTransform.sizeDelta = new Vector2(half * 2f, half * 2f);
                    // Marks the frame's mesh for rebuild so the new Middle and size take effect.
                    _frame.SetVerticesDirty();
                }
            }

            private void DisposeParts()
            {
                if (_parts != null) Destroy(_parts.gameObject);
                foreach (UnityEngine.Object asset in _partAssets) if (asset != null) Destroy(asset);
                _partAssets.Clear();
                // Clearing the slots stops LayoutParts from moving destroyed arms, and _partsDirty
                // forces a rebuild on next use.
                Array.Clear(_arms, 0, _arms.Length);
                _parts = null; _frame = null; _partsDirty = true;
            }

            /// <summary>
            /// Deactivating the Image's object also hides the dynamic parts, which are its
            /// children.
            /// </summary>
            internal void Hide() { if (Image != null && Image.gameObject.activeSelf) Image.gameObject.SetActive(false); }

            internal void Dispose()
            {
                DisposeParts();
                if (Image != null) Destroy(Image.gameObject);
                if (Sprite != null) Destroy(Sprite);
                if (Texture != null) Destroy(Texture);
                // Dirty is set so a later Ensure builds a fresh Image and sprite.
                Image = null; Sprite = null; Texture = null; Dirty = true;
            }
        }


        private readonly struct ReticleDefaults
        {
            public readonly ReticleShape Shape;
            public readonly float Size, Length, Thickness, Gap, DotSize;
            public readonly bool CenterDot;

            public ReticleDefaults(ReticleShape shape, float size, float length, float thickness, float gap, bool centerDot, float dotSize)
            {
                Shape = shape; Size = size; Length = length; Thickness = thickness; Gap = gap; CenterDot = centerDot; DotSize = dotSize;
            }
        }

        private readonly partial struct ReticleStyle
        {
            internal readonly ReticleShape Shape;
            internal readonly Color Color, OutlineColor, GlowColor;
            internal readonly float Radius, Length, Thickness, Gap, DotRadius, OutlineWidth, Separation, OffsetX, OffsetY, Blend, Extent, GlowWidth, GlowStrength, HotCore;
            internal readonly float Margin;
            internal readonly bool CenterDot, TShape, Bloom;
        }
    }
}
