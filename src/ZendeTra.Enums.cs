namespace ZendeTra
{
    /// <summary>
    /// Exactly CategoryCount (24) members; startup refuses any other count. The declared order
    /// matters: per-category tables are indexed by the value, slot 22 (Other) is the durability
    /// fallback, the jump hitbox default tests the TwoHandedSword..DualKnives range, and
    /// YamlWeaponCategory runs one above it.
    /// </summary>
    internal enum WeaponCategory
    {
        OneHandedSword,
        TwoHandedSword,
        Club,
        OneHandedAxe,
        TwoHandedAxe,
        Knife,
        Spear,
        Atgeir,
        Sledge,
        SledgeAlt,
        SpearAlt,
        Pickaxe,
        DualAxes,
        DualKnives,
        DualWieldAxes,
        DualWieldSwords,
        DualWieldDaggers,
        DualWieldClubs,
        Bow,
        Crossbow,
        GrapplingHook,
        Unarmed,
        Other,
        Magic
    }

    /// <summary>
    /// The primary chain steps come before Secondary; chain level 0..3 maps to Primary1..4.
    /// Active and Unknown follow them.
    /// </summary>
    internal enum AttackRole
    {
        Primary1,
        Primary2,
        Primary3,
        Primary4,
        Secondary,
        Active,
        Unknown
    }

    /// <summary>
    /// Index-aligned with GcoConfigLayout.TabTitles, TabBranches and TabSystems.
    /// </summary>
    internal enum GcoLayoutTab
    {
        General,
        Weapons,
        ShieldsArmor,
        Player,
        Movement,
        Attacks,
        Damage,
        Bonuses,
        StaggerHyperarmor,
        BlockingParry,
        Enemies,
        TargetLockOn,
        Interface,
        Controller,
        Yaml,
        Debug,
        Misc
    }

    internal enum HyperArmorMode
    {
        Off,
        BeforeHitRayEnd,
        PercentToHitRayEnd,
        FullAttackAnimation,
        WhileHoldingWeaponType,
        DuringHitRay
    }

    internal enum HyperArmorDamageMitigationMode
    {
        RawHitData,
        FinalHealthRestore,
        RawHitDataAndFinalHealthRestore
    }

    internal enum AttackMovementApplicationMode
    {
        BeforeHitbox,
        DuringHitbox,
        AfterHitbox,
        FullAnimation
    }

    internal enum AttackMovementGroundingMode
    {
        Always,
        GroundOnly
    }

    internal enum LungeApplicationMode
    {
        BeforeHitbox,
        FullAnimation
    }

    internal enum BlockCancelMode
    {
        Disabled,
        BeforeHitbox,
        AfterHitbox,
        FullAnimation
    }

    /// <summary>
    /// MultiplyVanilla is 0: default(StaggerApplicationMode) stands for the vanilla rows.
    /// </summary>
    internal enum StaggerApplicationMode
    {
        MultiplyVanilla,
        SetFinalMultiplier
    }

    internal enum AttackMultiTargetDamagePenaltyMode
    {
        Enabled,
        Disabled
    }

    /// <summary>
    /// Mapped to the game's Attack.AttackType by name.
    /// </summary>
    internal enum AttackHitboxType
    {
        Horizontal,
        Vertical
    }

    internal enum RunningAttackUsed
    {
        Primary1,
        Primary2,
        Primary3,
        Primary4,
        Secondary
    }

    internal enum JumpAttackUsed
    {
        Primary1,
        Primary2,
        Primary3,
        Primary4,
        Secondary
    }

    /// <summary>
    /// No Primary4.
    /// </summary>
    internal enum JumpAttackUsedBasic
    {
        Primary1,
        Primary2,
        Primary3,
        Secondary
    }

    internal enum JumpAttackRestrictionMode
    {
        NoRestriction,
        AllowOnlyOneJumpAttack,
        AllowOnlyOneAttack
    }

    internal enum ProjectileLandingAlertMode
    {
        NoEffect,
        Suspicious,
        Alerted
    }

    internal enum NegativeStaminaActionGateMode
    {
        RequireCostWithinFloor,
        PositiveOnlyLegacy
    }

    internal enum StaminaRegenCurveMode
    {
        Vanilla,
        Constant,
        Reverted
    }

    internal enum EffectApplicationMode
    {
        StatusMeter,
        RandomChance
    }

    /// <summary>
    /// English is 0, so default(GcoUiLanguage) is English.
    /// </summary>
    internal enum GcoUiLanguage
    {
        English,
        ChineseSimplified
    }

    internal enum GcoLanguageSetting
    {
        Auto,
        English,
        ChineseSimplified
    }

    /// <summary>
    /// AutoDetect is 0; every other value is its WeaponCategory plus one. Categories without a
    /// YAML choice (the alt movesets, [SDW] dual wield and Other) have no member.
    /// </summary>
    internal enum YamlWeaponCategory
    {
        AutoDetect = 0,
        OneHandedSwords = 1,
        TwoHandedSwords = 2,
        ClubsAndMaces = 3,
        OneHandedAxes = 4,
        TwoHandedAxes = 5,
        Daggers = 6,
        Spears = 7,
        Atgeirs = 8,
        Sledges = 9,
        Pickaxes = 12,
        DualAxes = 13,
        DualKnives = 14,
        Bows = 19,
        Crossbows = 20,
        GrapplingHook = 21,
        Unarmed = 22,
        Magic = 24
    }
}
