/*
 * Measures how far a recorded attack reach shape missed a capsule-shaped body, binds the crosshair
 * and reticle style settings, and rasterises the custom reticle into textures. ReachMissDistance
 * picks a geometric test by the record's reach kind and reduces every sample to one clamped gap.
 * The reticle path runs from a signed distance field (ReticleDistance, ReticleBoxDistance) through
 * ReticleFace for ink and outline coverage and ReticleCompose for chromatic split and glow, and
 * BakeReticleSprite or BakeReticleProfile writes the results into textures. The last three helpers
 * supply per-weapon-category defaults for roll delays and roll attack snapping.
 */
#pragma warning disable 465
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads as BowRingShowsTrueSpread or
        /// (dynamic custom marker that is not a Dot). A Dot is excluded because the dynamic marker
        /// leaves Dot unchanged.
        /// </summary>
        static bool RangedSpreadShown() => BowRingShowsTrueSpread.Value ||
                                           DynamicCrosshair.Value && !UseVanillaCrosshair.Value &&
                                           CrosshairSettings.Shape.Value != ReticleShape.Dot;

        /// <summary>
        /// Returns the clearance between the record's reach volume and the body capsule (segment
        /// body.A to body.B, widened by body.Radius). Each case takes the minimum over its samples
        /// of the distance between core geometries minus both radii, so 0 means touching or
        /// overlapping.
        /// </summary>
        static float ReachMissDistance(HitMetadataRecord record, in ReachBody body,
            Vector3 posePosition, Quaternion poseRotation)
        {
            // When bit value 4 of ReachFlags is set, the stored origin (and in case 5 the box
            // rotation) is relative to the pose and is carried into world space by the pose
            // rotation and position. Otherwise it is used as stored.
            bool inCanonicalPose = (record.ReachFlags & 4) != 0;
            Vector3 origin = inCanonicalPose ? posePosition + poseRotation * record.ReachOrigin : record.ReachOrigin;
            // Starts at MaxValue so each Mathf.Min sample can only lower it. A ReachKind with no
            // case returns MaxValue unchanged.
            float distance = float.MaxValue;
            switch (record.ReachKind)
            {
                // Fan of rays stepped every 4 degrees of yaw from -half to +half and capped at
                // ReachFanRays.Length rays. For ReachAngle 30 the yaws are -15, -11, -7, -3, 1, 5,
                // 9 and 13, and 17 would pass the bound. Every ray is tested against every cast.
                case 1:
                {
                    int castCount = GetReachFanCastCount(record);
                    int rayCount = 0;
                    float halfAngle = record.ReachAngle / 2f;
                    for (float yaw = -halfAngle; yaw <= halfAngle && rayCount < ReachFanRays.Length;
                         yaw += 4f, rayCount++)
                    {
                        Vector3 rayDirection = GetReachFanRayDirection(record, poseRotation, yaw);
                        for (int castIndex = 0; castIndex < castCount; castIndex++)
                        {
                            GetReachFanCast(record, origin, castIndex, out Vector3 castOrigin,
                                out float castDistance, out float castRadius);
                            // The squared gap between the cast segment and the body axis is
                            // square-rooted, then the cast radius and body radius are subtracted,
                            // so swept-sphere thickness counts as reach.
                            distance = Mathf.Min(distance, Mathf.Sqrt(ReachSegmentGapSquared(castOrigin,
                                castOrigin + rayDirection * castDistance, body.A, body.B, out _)) - castRadius
                                - body.Radius);
                        }
                    }
                    break;
                }
                // Segments run from the pose-transformed body centre to each cast's position, so
                // this kind tests the space between the attacker and each cast point rather than a
                // ray fan.
                case 7:
                {
                    Vector3 bodyCenter = posePosition + poseRotation * record.ReachBodyCentre;
                    int castCount = GetReachFanCastCount(record);
                    for (int castIndex = 0; castIndex < castCount; castIndex++)
                    {
                        GetReachFanCast(record, origin, castIndex, out Vector3 castTarget,
                            out _, out float reference);
                        // The cast's radius is floored at CloseRangeMinimumRadius, so a tiny or
                        // zero reference still gives that much reach.
                        distance = Mathf.Min(distance, Mathf.Sqrt(ReachSegmentGapSquared(bodyCenter,
                            castTarget, body.A, body.B, out _)) - Mathf.Max(reference, CloseRangeMinimumRadius)
                            - body.Radius);
                    }
                    break;
                }
                // Point test at the origin, widened by ReachWidth.
                case 2:
                    distance = ReachBodyGap(origin, body) - record.ReachWidth - body.Radius;
                    // If there is extra width or a height offset, two more points lifted by
                    // ReachHeight1 and ReachHeight2 are tested with the wider combined radius. The
                    // smaller result wins.
                    if (record.ReachExtraWidth > 0f || record.ReachHeight1 != 0f)
                    {
                        float combinedRadius = record.ReachWidth + record.ReachExtraWidth + body.Radius;
                        distance = Mathf.Min(distance, Mathf.Min(
                            ReachBodyGap(origin + Vector3.up * record.ReachHeight1, body),
                            ReachBodyGap(origin + Vector3.up * record.ReachHeight2, body))
                            - combinedRadius);
                    }
                    break;
                case 3:
                {
                    // 3 m of padding ahead of the path, approximated by 8 spans.
                    float directionLength = record.ReachDirection.magnitude;
                    // Path parameters are in units of ReachDirection's length, so metres are
                    // divided by that length. With a length of 6 and ReachBackLength 3, the back
                    // parameter is 0.5 and the padding parameter is 0.5.
                    float paddingParameter = 3f / directionLength;
                    float backParameter = record.ReachBackLength / directionLength;
                    Vector3 previous = GetReachPathPoint(record, -backParameter);
                    // Spans 1 to 4 walk from -backParameter up to 0, and spans 5 to 8 walk from 0
                    // to paddingParameter. With the example above the points are -0.5, -0.375,
                    // -0.25, -0.125, 0, 0.125, 0.25, 0.375 and 0.5.
                    for (int span = 1; span <= 8; span++)
                    {
                        Vector3 current = GetReachPathPoint(record, span <= 4
                            ? -backParameter + backParameter * span / 4f
                            : paddingParameter * (span - 4) / 4f);
                        distance = Mathf.Min(distance, Mathf.Sqrt(ReachSegmentGapSquared(
                            previous, current, body.A, body.B, out _)) - record.ReachRadius - body.Radius);
                        // Each sample becomes the start of the next span, so the eight segments
                        // join into one polyline.
                        previous = current;
                    }
                    break;
                }
                // Kinds 4 and 6 share a sphere test: point gap to the body minus ReachRadius and
                // body radius.
                case 4:
                case 6:
                    distance = ReachBodyGap(origin, body) - record.ReachRadius - body.Radius;
                    break;
                // Oriented box test. The body capsule's axis segment is measured against the box
                // placed at origin plus ReachBoxOffset with the half extents ReachHalfSize, and
                // only the body radius is subtracted.
                case 5:
                    Quaternion boxRotation = inCanonicalPose
                        ? poseRotation * record.ReachBoxRotation : record.ReachBoxRotation;
                    distance = ReachSegmentBoxGap(body.A, body.B,
                        origin + record.ReachBoxOffset, boxRotation, record.ReachHalfSize) - body.Radius;
                    break;
            }
            // Overlaps give negative gaps, and this clamps them to 0 so callers only see a
            // non-negative miss distance.
            return Mathf.Max(0f, distance);
        }

        /// <summary>
        /// Binds the four crosshair toggles and the spread cap, then the shared reticle style for
        /// the custom marker.
        /// </summary>
        void BindCrosshairConfig()
        {
            UseVanillaCrosshair = BindConfig(CrosshairSection, nameof(UseVanillaCrosshair), defaultValue: true,
                "Uses Valheim's original crosshair. Off replaces it with the custom marker set below; with either one, " +
                "Use arrow charge bar chooses between the bar and Valheim's bow-draw ring. The marker never changes bow " +
                "accuracy, hover text or gameplay. Hide crosshair while locked hides it too, and Use crosshair as lock-on " +
                "visual draws it on the locked target. Works for a vanilla Viking too. Local preference, not synced or set by" +
                " weapon YAML; both rulesets keep the whole Crosshair section.");
            ShowArrowChargeBar = BindConfig(CrosshairSection, nameof(ShowArrowChargeBar), defaultValue: true,
                "Shows the bow draw as a bar below the crosshair (Valheim's sneak bar without its eye icons) in place of " +
                "Valheim's bow-draw ring, with either crosshair; it fills as the bow draws. Off shows the ring. Only one " +
                "shows: with Bow draw ring on target, a locked target gets the ring and the bar hides. With Bow ring shows " +
                "true spread On, a loaded crossbow or Dundr keeps its ring either way. The bar hides with the crosshair." +
                " Local preference, not synced or set by weapon YAML; both rulesets keep the whole Crosshair section.");
            DynamicCrosshair = BindConfig(CrosshairSection, nameof(DynamicCrosshair), defaultValue: false,
                "With Use vanilla crosshair Off and a bow, crossbow or Dundr in hand, the custom marker shows the next " +
                "shot's true spread, like CS2's dynamic crosshair: Cross arms start at it, Circle and Square have their " +
                "inner edge on it, Dot does not change. At rest it " +
                "shows the weapon's base spread (Minimum spread after skill), so Gap and Size only shape the static marker;" +
                " moving, jumping and a partial draw widen it. With no spread floor (vanilla ruleset or Apply GCO spread " +
                "Off) a full draw closes it. The marker on a locked target follows it too. Off keeps the marker static. " +
                "Local preference, not synced or set by weapon YAML; both rulesets keep the whole Crosshair section.");
            BowRingShowsTrueSpread = BindConfig(CrosshairSection, nameof(BowRingShowsTrueSpread), defaultValue: false,
                "Not recommended: the ring jumps with every change; Dynamic crosshair shows spread more clearly. On sizes Valheim's bow-draw ring" +
                " at screen centre to the true spread (draw, ammo, spread floor and penalties), up to Max spread shown, and" +
                " a loaded crossbow or Dundr shows it too, in yellow. Off keeps Valheim's ring, which only shrinks with " +
                "the draw and never shows for crossbows. Applies while Use arrow charge bar is Off (a loaded crossbow or" +
                " Dundr either way); a locked target's ring stays Valheim's. Local preference, not synced or set by weapon" +
                " YAML; both rulesets keep the whole Crosshair section.");
            MaxSpreadShownMultiplier = BindConfig(CrosshairSection, nameof(MaxSpreadShownMultiplier), defaultValue: 1f,
                "Largest spread the dynamic crosshair and the true-spread bow ring show, as a multiple of Valheim's " +
                "bow-draw ring at the start of a draw (its largest size): 1 keeps them inside it, lower is tighter, " +
                "higher looser, 0 removes the cap. Display only; shots keep their real spread. Also applies to the " +
                "crosshair on a locked target; the ring on a locked target is always Valheim's. Local " +
                "preference, not synced or set by weapon YAML; both rulesets keep the whole Crosshair section.",
                new AcceptableValueRange<float>(0f, 2f));
            // The 0 to 2 multiplier moves in 0.05 steps on its slider.
            ConfigSliderSteps[MaxSpreadShownMultiplier] = 0.05f;
            CrosshairSettings = BindReticleConfig(CrosshairSection, CrosshairSection,
                new ReticleDefaults(ReticleShape.Cross, 3f, 4f, 2f,
                    2f, centerDot: false, dotSize: 1f));
            // Assigned after binding because BindReticleConfig does not bind a dynamic toggle; the
            // style reads the separate DynamicCrosshair entry.
            CrosshairSettings.Dynamic = DynamicCrosshair;
        }

        // ExistingColor shares one player-facing colour between separate style instances.
        ReticleConfig BindReticleConfig(string section, string prefix, ReticleDefaults defaults,
            ConfigEntry<Color> existingColor = null, string note = "", bool effects = false)
        {
            // Invariant culture keeps defaults such as 0.5 written with a dot in descriptions on
            // any system locale.
            string Number(float value) => value.ToString(CultureInfo.InvariantCulture);
            // Appended to every description below. It starts with the caller's note and ends with
            // a space so that the default text follows cleanly.
            string common = note + " Used only while this custom marker shows; sizes are HUD units that follow the HUD " +
                "scale. Local preference, not synced or set by weapon YAML; both rulesets keep it. ";
            // Keys are prefix plus the member name, except ArmLength, Glow and
            // ChromaticAberration, so two styles in one section stay distinct when their prefixes
            // differ.
            var style = new ReticleConfig
            {
                Shape = BindConfig(section, prefix + nameof(ReticleConfig.Shape), defaults.Shape,
                    "Static marker shape: Dot, Cross (four arms), Circle (ring), or Square (hollow). " +
                    "No movement or accuracy animation. Center dot can be included with any shape." +
                    common + "Installation default: " + defaults.Shape + "."),
                Color = existingColor ?? BindConfig(section, prefix + nameof(ReticleConfig.Color), Color.white,
                    "Marker colour and opacity. Outline colour and opacity are independent." + common +
                    "Installation default: opaque white."),
                Size = BindConfig(section, prefix + nameof(ReticleConfig.Size), defaults.Size,
                    "Outer diameter of Circle, or outer side length of Square. Cross uses Arm length; Dot uses " +
                    "Dot size." + common + "Default " + Number(defaults.Size) + ".",
                    new AcceptableValueRange<float>(1f, 64f)),
                Length = BindConfig(section, prefix + "ArmLength", defaults.Length,
                    "Length of each Cross arm, measured outward from the centre gap. Other shapes ignore this setting." +
                    common + "Default " + Number(defaults.Length) + ".",
                    new AcceptableValueRange<float>(1f, 32f)),
                Thickness = BindConfig(section, prefix + nameof(ReticleConfig.Thickness), defaults.Thickness,
                    "Cross arm width, Circle ring width or Square border width. Does not change the centre dot." +
                    common + "Default " + Number(defaults.Thickness) + ".",
                    new AcceptableValueRange<float>(0.5f, 8f)),
                Gap = BindConfig(section, prefix + nameof(ReticleConfig.Gap), defaults.Gap,
                    "Distance from marker centre to the inner end of each Cross arm. Other shapes ignore this setting." +
                    common + "Default " + Number(defaults.Gap) + ".",
                    new AcceptableValueRange<float>(0f, 32f)),
                CenterDot = BindConfig(section, prefix + nameof(ReticleConfig.CenterDot), defaults.CenterDot,
                    "Show a filled round centre dot. On with the Dot shape is the original-style marker. Off with Dot " +
                    "makes the marker invisible." + common +
                    "Installation default: " + (defaults.CenterDot ? "On" : "Off") + "."),
                DotSize = BindConfig(section, prefix + nameof(ReticleConfig.DotSize), defaults.DotSize,
                    "Diameter of the centre dot, which with the Dot shape is the whole marker." + common +
                    "Default " + Number(defaults.DotSize) + ".",
                    new AcceptableValueRange<float>(1f, 32f)),
                TShape = BindConfig(section, prefix + nameof(ReticleConfig.TShape), false,
                    "Omit the top Cross arm to form a T. Circle, Square and Dot ignore this setting." + common +
                    "Installation default: Off."),
                Outline = BindConfig(section, prefix + nameof(ReticleConfig.Outline), false,
                    "Draw an outline around every visible part of the marker, including the centre dot." + common +
                    "Installation default: Off."),
                OutlineWidth = BindConfig(section, prefix + nameof(ReticleConfig.OutlineWidth), 1f,
                    "Thickness of the optional outline, extending outward from the marker geometry." + common +
                    "Default 1.",
                    new AcceptableValueRange<float>(0f, 4f)),
                OutlineColor = BindConfig(section, prefix + nameof(ReticleConfig.OutlineColor), Color.black,
                    "Colour and opacity of the optional outline." + common + "Installation default: opaque black.")
            };
            // Entries collects every entry bound here in a fixed order. The effect entries are
            // appended later only when effects is true.
            style.Entries.AddRange(new ConfigEntryBase[] { style.Shape, style.Color, style.Size, style.Length,
                style.Thickness, style.Gap, style.CenterDot, style.DotSize, style.TShape, style.Outline,
                style.OutlineWidth, style.OutlineColor });
            const float pixelStep = 0.5f;
            // Whole-unit slider steps for sizes and gaps, and half-unit steps for the thin
            // strokes.
            ConfigSliderSteps[style.Size] = ConfigSliderSteps[style.Length] = ConfigSliderSteps[style.Gap] =
                ConfigSliderSteps[style.DotSize] = 1f;
            ConfigSliderSteps[style.Thickness] = ConfigSliderSteps[style.OutlineWidth] = pixelStep;
            // Without effects the glow and chromatic members are left unassigned here and no
            // entries or slider steps are added for them.
            if (!effects) return style;

            style.Bloom = BindConfig(section, prefix + "Glow", true,
                "Glow around the marker, like a small light: its centre washes out to white (Symbol glow hot core) and " +
                "fades through Symbol glow color over Symbol glow size, at Symbol glow strength, behind the marker and " +
                "its outline. Valheim's HUD blends rather than adds light, so the glow brightens dark backgrounds but " +
                "reads as haze over bright sky." + common + "Installation default: On.");
            style.GlowColor = BindConfig(section, prefix + nameof(ReticleConfig.GlowColor),
                new Color(0.6f, 0.75f, 1f, 1f),
                "Colour and opacity of the glow's outer light; Symbol glow hot core whitens it towards the marker. " +
                "Separate from the marker's own colour." + common + "Installation default: opaque blue-silver (0.6, 0.75, 1).");
            style.GlowSize = BindConfig(section, prefix + nameof(ReticleConfig.GlowSize), 0.5f,
                "How far the glow reaches beyond the marker's edge, in HUD units (one HUD unit is one pixel at 1080p with GUI " +
                "scale 1). Most of its light stays close to the marker, with a long faint tail, like a small light " +
                "source." + common + "Default 0.5.",
                new AcceptableValueRange<float>(0.1f, 16f));
            style.GlowStrength = BindConfig(section, prefix + nameof(ReticleConfig.GlowStrength), 0.3f,
                "Brightness of the glow: its opacity at the marker's edge, falling off with distance. Above 1 widens " +
                "the fully lit area around the marker." + common + "Default 0.3.",
                new AcceptableValueRange<float>(0f, 2f));
            style.GlowHotCore = BindConfig(section, prefix + nameof(ReticleConfig.GlowHotCore), 0.7f,
                "How much the marker and the glow's inner light wash out to white, like an overexposed light; the outer " +
                "glow keeps Symbol glow color. Zero keeps the marker's colour and Symbol glow color throughout." + common +
                "Default 0.7.",
                new AcceptableValueRange<float>(0f, 1f));
            style.Chromatic = BindConfig(section, prefix + "ChromaticAberration", false,
                "Split the marker's RGB channels for chromatic aberration. Applies only to this marker, never the " +
                "world or other UI. White gives all three colour fringes; a pure colour contains only its own channel." +
                common + "Installation default: Off.");
            style.ChromaticSeparation = BindConfig(section, prefix + nameof(ReticleConfig.ChromaticSeparation), 2f,
                "Offset of red and blue in opposite directions; green stays centred. Zero removes the separation." +
                common + "Default 2.",
                new AcceptableValueRange<float>(0f, 8f));
            style.ChromaticAngle = BindConfig(section, prefix + nameof(ReticleConfig.ChromaticAngle), 0f,
                "RGB separation direction in degrees: 0 is horizontal (red right, blue left), 90 is vertical (red above)." +
                common + "Default 0.",
                new AcceptableValueRange<float>(-180f, 180f));
            style.ChromaticOpacity = BindConfig(section, prefix + nameof(ReticleConfig.ChromaticOpacity), 1f,
                "Blend between the original marker (0) and fully separated RGB channels (1). Marker and outline opacity " +
                "still apply." + common + "Default 1.",
                new AcceptableValueRange<float>(0f, 1f));
            style.Entries.AddRange(new ConfigEntryBase[] { style.Bloom, style.GlowColor, style.GlowSize,
                style.GlowStrength, style.GlowHotCore, style.Chromatic, style.ChromaticSeparation,
                style.ChromaticAngle, style.ChromaticOpacity });
            ConfigSliderSteps[style.GlowSize] = 0.1f;
            ConfigSliderSteps[style.GlowStrength] = ConfigSliderSteps[style.GlowHotCore] =
                ConfigSliderSteps[style.ChromaticOpacity] = 0.05f;
            ConfigSliderSteps[style.ChromaticSeparation] = 0.5f;
            return style;
        }

        /// <summary>
        /// Reads a float setting defensively. NaN or infinity falls back to the entry's default,
        /// and a value outside a declared AcceptableValueRange is clamped, so a Size of 100 with
        /// range 1 to 64 reads as 64. Entries without a range return their raw value.
        /// </summary>
        static float ReticleValue(ConfigEntry<float> entry)
        {
            float value = entry.Value;
            if (float.IsNaN(value) || float.IsInfinity(value))
                return (float)entry.DefaultValue;
            return entry.Description.AcceptableValues is AcceptableValueRange<float> range
                ? Mathf.Clamp(value, range.MinValue, range.MaxValue) : value;
        }

        // Signed pixel distance from a point to the marker: negative inside its ink.
        static float ReticleDistance(ReticleStyle s, float x, float y)
        {
            float radial = Mathf.Sqrt(x * x + y * y);
            // Without a centre dot the start is MaxValue, so with the Dot shape and CenterDot off
            // nothing has ink and the marker is invisible.
            float d = s.CenterDot ? radial - s.DotRadius : float.MaxValue;
            float half = s.Thickness * 0.5f;
            if (s.Shape == ReticleShape.Circle || s.Shape == ReticleShape.Square)
            {
                // A band Thickness wide just inside Radius, never wider than the radius itself.
                float drawn = s.Shape == ReticleShape.Circle ? radial
                    : Mathf.Max(Mathf.Abs(x), Mathf.Abs(y));
                // Example: Radius 6 and Thickness 2 centre the band at 5, so distances are -1 at 5
                // and 0 at 4 and 6. With Thickness 10 and Radius 4 the band is 4, centred at 2,
                // which fills a solid disc or square.
                float band = Mathf.Min(s.Thickness, s.Radius);
                d = Mathf.Min(d, Mathf.Abs(drawn - (s.Radius - band * 0.5f))
                    - band * 0.5f);
            }
            else if (s.Shape == ReticleShape.Cross)
            {
                // With Gap 3 and Length 4 the arm middle is at 5 and each arm covers 3 to 7 from
                // the centre along its axis.
                float innerEdge = s.Gap + s.Length * 0.5f; // the middle of every arm
                // Taking |x| folds left and right arms into one box test.
                d = Mathf.Min(d, ReticleBoxDistance(Mathf.Abs(x) - innerEdge, y, s.Length * 0.5f, half));
                // The T variant keeps only the vertical arm centred at y = -innerEdge instead of
                // mirroring with |y|.
                float vertical = s.TShape ? y + innerEdge : Mathf.Abs(y) - innerEdge;
                d = Mathf.Min(d, ReticleBoxDistance(x, vertical, half, s.Length * 0.5f));
            }

            return d;
        }

        // Signed distance to a box's edges (negative inside).
        static float ReticleBoxDistance(float x, float y, float halfX, float halfY)
        {
            // Standard box distance. Outside, it is the Euclidean distance to the nearest edge or
            // corner; inside, it is the negative distance to the nearest edge. For half sizes 2 by
            // 1, the point (3, 0) gives 1 and the centre gives -1.
            float insideX = Mathf.Abs(x) - halfX, insideY = Mathf.Abs(y) - halfY;
            float dX = Mathf.Max(insideX, 0f), dY = Mathf.Max(insideY, 0f);
            return Mathf.Sqrt(dX * dX + dY * dY) + Mathf.Min(Mathf.Max(insideX, insideY), 0f);
        }

        // Ink colour and opacity at one distance from the marker; the glow is not part
        // of it so the chromatic split can separate the marker alone.
        static Color ReticleFace(ReticleStyle s, float distance)
        {
            // Coverage ramps linearly from 1 at distance -0.25 to 0 at +0.25, half a HUD unit and
            // so one texel at the bake density, which antialiases the edge. Colours come out
            // premultiplied by coverage.
            float face = Mathf.Clamp01(0.5f - distance * 2f) * Mathf.Clamp01(s.Color.a);
            // The outline uses the same ramp pushed out by OutlineWidth and is scaled by (1 -
            // face) so it only shows where the face does not cover. At distance 0 with width 1,
            // face is 0.5 and outline is 0.5, giving full alpha.
            float outline = s.OutlineWidth > 0f
                ? Mathf.Clamp01(0.5f - (distance - s.OutlineWidth) * 2f)
                    * Mathf.Clamp01(s.OutlineColor.a) * (1f - face) : 0f;
            return new Color(
                s.Color.r * face + s.OutlineColor.r * outline,
                s.Color.g * face + s.OutlineColor.g * outline,
                s.Color.b * face + s.OutlineColor.b * outline,
                face + outline);
        }

        // Smooth, bounded, maximal at the centre, reaching zero once the normalised
        // position reaches 1.
        static float ReticleLightFalloff(float reach)
        {
            // At reach 0 this gives 1 and at reach 1 it gives 0. At 0.5 the numerator is 0.5625
            // and the denominator 3.5, giving about 0.16, so light drops quickly and then trails.
            float facing = 1f - reach * reach;
            return facing * facing / (1f + 10f * reach * reach);
        }

        // Composites the glow behind the marker and returns the result with straight alpha.
        static Color ReticleCompose(ReticleStyle s, Color centre, Color red, Color blue, float distance)
        {
            Color marker = centre;
            if (s.Separation > 0f && s.Blend > 0f)
            {
                // Red comes from the red-shifted sample, blue from the blue-shifted one and green
                // from the centre, with the strongest alpha, then blends toward the centre by
                // Blend. Inputs are premultiplied from ReticleFace, so the channels combine
                // directly.
                Color split = new Color(red.r, centre.g, blue.b, Mathf.Max(red.a, Mathf.Max(centre.a, blue.a)));
                marker = Color.Lerp(centre, split, s.Blend);
            }

            if (s.Bloom)
            {
                // Inside the ink the distance is negative and clamps to 0, so falloff is 1 there.
                // At GlowWidth and beyond it is 0.
                float falloff = ReticleLightFalloff(Mathf.Clamp01(distance / s.GlowWidth));
                Color glow = Color.Lerp(s.GlowColor, Color.white, s.HotCore * falloff);
                // Multiplying by (1 - marker.a) places the glow behind the marker: fully opaque
                // ink receives no glow.
                float alpha = Mathf.Clamp01(s.GlowStrength * falloff) * Mathf.Clamp01(s.GlowColor.a) * (1f - marker.a);
                marker = new Color(marker.r + glow.r * alpha, marker.g + glow.g * alpha,
                    marker.b + glow.b * alpha, marker.a + alpha);
            }

            // Converts from premultiplied to straight alpha. Zero alpha returns transparent black
            // rather than dividing by zero.
            if (marker.a <= 0f) return new Color(0f, 0f, 0f, 0f);
            return new Color(marker.r / marker.a, marker.g / marker.a, marker.b / marker.a, marker.a);
        }

        /// <summary>
        /// Evaluates the field at the point for the centre image. Only when a split is active does
        /// it also sample at -Offset and +Offset, which makes the red image appear shifted by
        /// +Offset and the blue by -Offset. Otherwise the two extra field calls are skipped.
        /// </summary>
        static Color SampleReticleField(ReticleStyle s, float x, float y, Func<float, float, float> field)
        {
            float distance = field(x, y);
            Color centre = ReticleFace(s, distance);
            bool split = s.Separation > 0f && s.Blend > 0f;
            return ReticleCompose(s, centre,
                split ? ReticleFace(s, field(x - s.OffsetX, y - s.OffsetY)) : centre,
                split ? ReticleFace(s, field(x + s.OffsetX, y + s.OffsetY)) : centre, distance);
        }

        // Two texels per HUD unit, sampled at texel centres, bilinear and clamped.
        static Sprite BakeReticleSprite(ReticleStyle s, float halfWidth, float halfHeight,
            Func<float, float, float> field, string name, out Texture2D texture)
        {
            // ceil(halfWidth * 4) gives two texels per HUD unit across the full width 2 *
            // halfWidth, so halfWidth 7.5 gives 30 texels. Each dimension is at least 1 texel.
            int width = Mathf.Max(1, Mathf.CeilToInt(halfWidth * 4f));
            int height = Mathf.Max(1, Mathf.CeilToInt(halfHeight * 4f));
            Color32[] raster = new Color32[width * height];
            for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
                raster[row * width + column] = SampleReticleField(s,
                    (column + 0.5f) * halfWidth * 2f / width - halfWidth,
                    (row + 0.5f) * halfHeight * 2f / height - halfHeight, field);
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(raster);
            // No mipmaps, and the CPU copy is released because the texture is not read back. The
            // texture is also handed out alongside the sprite, which is pivoted at its centre.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
        }

        // A one-row profile across a line of the marker's thickness, with its glow.
        static Texture2D BakeReticleProfile(ReticleStyle s, float halfWidth, string name)
        {
            // At least 2 texels, so the bilinear ramp across the line always has two samples.
            int width = Mathf.Max(2, Mathf.CeilToInt(halfWidth * 4f));
            float halfThickness = s.Thickness * 0.5f;
            Color32[] raster = new Color32[width];
            for (int column = 0; column < width; column++)
            {
                // Distance to a line of the marker's thickness centred in the row: |x| minus half
                // the thickness.
                float distance = Mathf.Abs((column + 0.5f) * halfWidth * 2f / width - halfWidth) - halfThickness;
                Color face = ReticleFace(s, distance);
                // Passing the same face as centre, red and blue means any chromatic blend
                // reproduces it unchanged, so the profile carries glow but no colour split.
                raster[column] = ReticleCompose(s, face, face, face, distance);
            }

            Texture2D texture = new Texture2D(width, 1, TextureFormat.RGBA32, false) { name = name };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(raster);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Maps the attack roles that have their own slot; every other role, including Primary1,
        /// falls back to Primary1. The Roll slot is never produced here.
        /// </summary>
        static RollDelaySlot RollDelaySlotOf(AttackRole role)
        {
            switch (role)
            {
                case AttackRole.Primary2: return RollDelaySlot.Primary2;
                case AttackRole.Primary3: return RollDelaySlot.Primary3;
                case AttackRole.Primary4: return RollDelaySlot.Primary4;
                case AttackRole.Secondary: return RollDelaySlot.Secondary;
                default: return RollDelaySlot.Primary1;
            }
        }

        static float DefaultRollActionDelaySeconds(WeaponCategory category, RollDelaySlot slot)
        {
            // Roll delays: atgeirs 0.25 s, light weapons StaggerInputOpenSeconds, and everything
            // else 0.2 s.
            if (slot == RollDelaySlot.Roll)
                return category == WeaponCategory.Atgeir ? 0.25f
                    : category == WeaponCategory.Knife || category == WeaponCategory.DualKnives
                        || category == WeaponCategory.Unarmed
                    ? StaggerInputOpenSeconds : 0.2f;
            // For non-Roll slots: a Secondary on a two-handed sword or club waits
            // StaggerInputOpenSeconds, a Secondary on the listed fast categories waits 0.2 s, and
            // everything else waits 0.3 s, including every primary slot. For example,
            // OneHandedSword Primary3 gives 0.3.
            bool slowSecondary = slot == RollDelaySlot.Secondary
                && (category == WeaponCategory.TwoHandedSword || category == WeaponCategory.Club);
            bool fastSecondary = slot == RollDelaySlot.Secondary && (category == WeaponCategory.OneHandedSword
                || category == WeaponCategory.TwoHandedAxe || category == WeaponCategory.Knife
                    || category == WeaponCategory.DualKnives || category == WeaponCategory.DualWieldDaggers
                || category == WeaponCategory.DualWieldSwords);
            return slowSecondary ? StaggerInputOpenSeconds : fastSecondary ? 0.2f : 0.3f;
        }

        /// <summary>
        /// Roll attack snapping defaults on only for one-handed swords and clubs.
        /// </summary>
        static bool DefaultRollAttackSnap(WeaponCategory category) =>
            category == WeaponCategory.OneHandedSword || category == WeaponCategory.Club;
    }
}
